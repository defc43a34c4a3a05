/*
 * Animates a balloon burner from the heat value stored on its network object. Start runs once: it
 * turns the component off when there is no graphics device or no valid network view, derives a
 * per-object phase offset, collects the flame renderers and builds a point light and an ember
 * particle system with a mesh made at runtime. Each frame, Update eases its own copy of heat
 * toward the synced value and uses it to scale the flames, set their emission and the light, and
 * set the ember rate, speed and wind drift. OnDestroy releases the runtime mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

 /// <summary>
/// Animated balloon burner flame with glow and wind-blown embers.
///
/// The synced burner heat drives the flame scale and emission, the point light
/// and the ember particles, which drift with the current wind.
/// </summary>
public sealed class BalloonBurner : MonoBehaviour
{
  /// <summary>
  /// Child renderers whose names start with the flame prefix; Update rescales and recolours each
  /// one every frame.
  /// </summary>
  private readonly List<Renderer> flames = [];
  /// <summary>
  /// A single block, refilled with each flame's colour before it is applied to that flame.
  /// </summary>
  private MaterialPropertyBlock block;
  private ZNetView view;
  private Light glow;
  private ParticleSystem sparks;
  private Mesh sparkMesh;

  /// <summary>
  /// The smoothed heat in 0..1, starting at the same 0.5 that Update uses as the default when the
  /// network object has no heat value.
  /// </summary>
  float heat = 0.5f;

  /// <summary>
  /// Phase offset for the flicker sines, so that burners on different objects do not flicker in
  /// step.
  /// </summary>
  float seed;


  void Start()
  {
    if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
    {
      enabled = false;
      return;
    }
    view = GetComponent<ZNetView>();
    if (!view || !view.IsValid())
    {
      enabled = false;
      return;
    }
    // Masking to 255 limits the offset to 0..43.35; for example, a masked hash of 100 gives 17.
    seed = (view.GetZDO().m_uid.GetHashCode() & 255) * 0.17f;

    block = new();

    foreach (var flame in GetComponentsInChildren<Renderer>())
    {
      if (flame.name.StartsWith("Hrafn_flame_"))
        flames.Add(flame);
    }

    var glowObject = new GameObject("Privavel_burner_glow");
    glowObject.transform.SetParent(transform, false);
    glowObject.transform.localPosition = new(0f, 3.05f, 0f);
    glow = glowObject.AddComponent<Light>();
    glow.type = LightType.Point;
    glow.color = new(1f, 0.49f, 0.1f);
    glow.shadows = LightShadows.None;
    glow.range = 5f;
    glow.intensity = 1.3f;

    GameObject emberObject = new("Privavel_burner_embers");
    // The object is kept inactive while its particle system is set up, then activated and played
    // explicitly at the end of Start.
    emberObject.SetActive(false);
    emberObject.transform.SetParent(transform, false);
    emberObject.transform.localPosition = new(0f, 2.91f, 0f);
    // The cone shape emits along local +Z, and this rotation turns +Z to point up.
    emberObject.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
    sparks = emberObject.AddComponent<ParticleSystem>();

    var main = sparks.main;
    main.playOnAwake = false;
    main.loop = true;
    main.simulationSpace = ParticleSystemSimulationSpace.World;
    main.maxParticles = 80;
    main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.65f);
    main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.08f);
    main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
    main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.06f);

    var emission = sparks.emission;
    emission.rateOverTime = 10f;

    var shape = sparks.shape;
    shape.shapeType = ParticleSystemShapeType.Cone;
    shape.radius = 0.13f;
    shape.angle = 8f;

    var size = sparks.sizeOverLifetime;
    size.enabled = true;
    size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
      new Keyframe(0f, 0.3f),
      new Keyframe(0.2f, 1f),
      new Keyframe(1f, 0f)
    ));

    var inherit = sparks.inheritVelocity;
    inherit.enabled = true;
    inherit.mode = ParticleSystemInheritVelocityMode.Initial;
    inherit.curve = new ParticleSystem.MinMaxCurve(1f);

    // An elongated octahedron: the top tip sits two units up and the bottom tip one unit down,
    // around a four-point equator, giving eight triangles.
    sparkMesh = new()
    {
      name = "Privavel_ember",
      vertices =
      [
        Vector3.up * 2f,
        Vector3.down,
        Vector3.right,
        Vector3.left,
        Vector3.forward,
        Vector3.back,
      ],
      triangles =
      [
        0, 4, 2,
        0, 2, 5,
        0, 5, 3,
        0, 3, 4,
        1, 2, 4,
        1, 5, 2,
        1, 3, 5,
        1, 4, 3,
      ],
    };
    sparkMesh.RecalculateNormals();
    sparkMesh.RecalculateBounds();

    var renderer = sparks.GetComponent<ParticleSystemRenderer>();
    renderer.renderMode = ParticleSystemRenderMode.Mesh;
    renderer.mesh = sparkMesh;
    renderer.shadowCastingMode = ShadowCastingMode.Off;
    renderer.receiveShadows = false;
    if (BalloonModel.Materials.TryGetValue("Yellow burner", out var ember))
      renderer.sharedMaterial = ember;

    emberObject.SetActive(true);
    sparks.Play();
  }

  void Update()
  {
    if (!view || !view.IsValid() || !glow)
      return;

    // The value moves at most 1.8 per second, so a jump from 0.5 to 1 takes about 0.28 s.
    heat = Mathf.MoveTowards(heat, Mathf.Clamp01(view.GetZDO().GetFloat(BalloonFlight.HeatKey, 0.5f)), Time.deltaTime * 1.8f);

    float t = Time.time;
    // The flicker factor stays within 0.915..1.085, because the two sine terms add at most ±0.085.
    float flameNoise = (1f + (Mathf.Sin(t * 13f + seed) * 0.05f) + (Mathf.Sin(t * 21.7f + seed) * 0.035f));
    float height = BalloonMotion.FlameHeight(heat);
    foreach (var flame in flames)
    {
      // At heat 0.5 the width is 0.875 times the flicker factor, and at heat 1 it is 1.2 times the
      // flicker factor.
      float width = (0.55f + heat * 0.65f) * flameNoise;
      flame.transform.localScale = new(width, (height / 0.51f) * flameNoise, width);
      var color = flame.sharedMaterial.color;
      // Emission is the material's own colour times 1.1 at heat 0, rising to 5.6 at heat 1, before
      // the flicker factor is applied.
      block.SetColor("_EmissionColor", color * ((1.1f + (heat * 4.5f)) * flameNoise));
      flame.SetPropertyBlock(block);
    }

    glow.intensity = (0.35f + heat * 2.8f) * flameNoise;
    // The light range grows linearly from 3 at heat 0 to 7 at heat 1.
    glow.range = 3f + heat * 4f;

    if (sparks)
    {
      var emission = sparks.emission;
      // Squaring the heat keeps the embers sparse at low heat: 2 per second at heat 0, 10.5 at
      // heat 0.5 and 36 at heat 1.
      emission.rateOverTime = 2f + heat * heat * 34f;

      var main = sparks.main;
      main.startSpeed = new ParticleSystem.MinMaxCurve(
        0.45f + (heat * 0.4f),
        0.7f + (heat * 1.5f)
      );

      var velocity = sparks.velocityOverLifetime;
      velocity.enabled = true;
      velocity.space = ParticleSystemSimulationSpace.World;
      // Falls back to no wind when no environment manager instance exists.
      var wind = EnvMan.instance ? EnvMan.instance.GetWindForce() : Vector3.zero;
      velocity.x = wind.x * 0.35f;
      velocity.z = wind.z * 0.35f;
      velocity.y = 0.15f;
    }

  }

  void OnDestroy()
  {
    // The mesh was created in Start and belongs only to this component, so it is destroyed here.
    if (sparkMesh)
      Object.Destroy(sparkMesh);
  }
}
