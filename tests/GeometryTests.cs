/*
 * Checks VehicleCollisionGeometry.BuildSectionData, which returns the vertices and triangle
 * indices of a mesh that lie between two z limits.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class GeometryTests
{
    // One quad from z = 0 to z = 2, lying in the plane y = 0.
    static readonly Vector3[] Quad = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 2), new Vector3(0, 0, 2) };
    /// <summary>
    /// Two triangles that together cover the quad.
    /// </summary>
    static readonly int[] Faces = { 0, 2, 1, 0, 3, 2 };

    [Fact]
    public void SectionsMeetOnTheirSharedPlane()
    {
        // The quad is cut at z = 0.5 from both sides. The edge from (1, 0, 0) to (1, 0, 2) crosses
        // that plane at (1, 0, 0.5), and both halves must contain that point so they meet.
        VehicleCollisionGeometry.BuildSectionData(Quad, Faces, float.NegativeInfinity, 0.5f, out var rear, out var rearTriangles);
        VehicleCollisionGeometry.BuildSectionData(Quad, Faces, 0.5f, float.PositiveInfinity, out var front, out _);
        Assert.All(rear, v => Assert.True(v.z <= 0.5f));
        Assert.All(front, v => Assert.True(v.z >= 0.5f));
        Assert.Contains(rear, v => v == new Vector3(1, 0, 0.5f));
        Assert.Contains(front, v => v == new Vector3(1, 0, 0.5f));
        // The triangle list holds whole triples of indices.
        Assert.Equal(0, rearTriangles.Count % 3);
    }

    [Fact]
    public void TrianglesOutsideTheRangeAndSliversAreDropped()
    {
        // A z range of 3 to 4 lies beyond the quad and gives nothing.
        VehicleCollisionGeometry.BuildSectionData(Quad, Faces, 3f, 4f, out var outside, out var none);
        Assert.Empty(outside); Assert.Empty(none);
        var sliver = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(2, 0, 0) };
        // Three collinear points form no triangle, yet their vertices are still returned.
        VehicleCollisionGeometry.BuildSectionData(sliver, new[] { 0, 1, 2 }, float.NegativeInfinity, float.PositiveInfinity, out var kept, out var triangles);
        Assert.Equal(3, kept.Count);
        Assert.Empty(triangles);
    }
}
