/*
 * Runs a four-seat balloon whose network owner records seat claims and flies it, while each client
 * attaches its own player through request and grant RPCs. A client asks for a seat; the owner
 * checks distance and state, stores the player's ZDOID under that seat's key in the shared ZDO and
 * replies with a grant. The seated client then pulses every 0.2 s to keep its claim alive. Seat
 * 0's pulses also carry steering axes, which the owner turns into throttle, burner heat and torque
 * in FixedUpdate. Flight state is reset whenever this peer gains ownership, and the creator can
 * ask the owner to despawn the balloon or move it to a new spawn point.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

public sealed class BalloonFlight : MonoBehaviour
{
  private const string SeatRequest = "VV_BalloonSeat";
  private const string Grant = "VV_BalloonGrant";
  private const string Pulse = "VV_BalloonPulse";
  private const string ReleaseSeat = "VV_BalloonRelease";
  private const string Input = "VV_BalloonInput";
  private const string Transport = "VV_BalloonTransport";
  private const string Notice = "VV_BalloonNotice";
  internal const string HeatKey = "VV.Balloon.BurnerHeat";
  ZNetView view;
  Rigidbody body;
  /// <summary>
  /// Seat transforms are looked up by child name in Start; a missing child leaves a null entry.
  /// </summary>
  readonly Transform[] seats = new Transform[4];
  /// <summary>
  /// Owner-side time of the last pulse or grant for each seat, used to expire claims whose occupant
  /// has gone silent.
  /// </summary>
  readonly float[] seen = new float[4];
  Vector3 localInput, command;
  /// <summary>
  /// pendingAt times an unanswered seat request; lastAck is when this client last received a grant,
  /// and pulses are answered with grants.
  /// </summary>
  float nextPulse, ownerSince, holdHeight, pendingAt, lastAck;
  int pending = -1, localSeat = -1;
  bool wasOwner, climbing;
  /// <summary>
  /// lastCommand starts at -10 s so no steering command counts as recent before seat 0 sends one.
  /// </summary>
  float throttle, heat = 0.5f, lastCommand = -10f, nextHeatSync, shelter = 1f, nextShelterCheck;
  Vector3 wind;

  static string Key(int i) => "VV.Balloon.Seat." + i;
  public bool Valid => view && view.IsValid();
  public long Creator => Valid ? view.GetZDO().GetLong(BepInExPlugin.CreatorKey) : 0L;
  public bool SeatOccupied(int i) => Valid && i >= 0 && i < 4 && view.GetZDO().GetZDOID(Key(i)) != ZDOID.None;

  void Start()
  {
    view = GetComponent<ZNetView>();
    body = GetComponent<Rigidbody>();
    if (!Valid) { enabled = false; return; }
    for (int i = 0; i < 4; i++) seats[i] = transform.Find("balloon_seat_" + i);
    view.Register(SeatRequest, (long sender, ZDOID id, int seat) => OnSeatRequest(sender, id, seat));
    view.Register(Grant, (long sender, int seat) => OnGrant(sender, seat));
    view.Register(Pulse, (long sender, ZDOID id, int seat) => OnPulse(sender, id, seat));
    view.Register(ReleaseSeat, (long sender, ZDOID id, int seat) => OnRelease(sender, id, seat));
    view.Register(Input, (long sender, ZDOID id, Vector3 axes) => OnInput(sender, id, axes));
    view.Register(Transport, (long sender, ZDOID id, bool despawn) => OnTransport(sender, id, despawn));
    view.Register(Notice, (long sender, string message) => OnNotice(sender, message));
    CheckOwnership();
  }

  /// <summary>
  /// Reset runs only on the transition to owner, so a new owner starts from the replicated heat and
  /// the current height rather than stale local values.
  /// </summary>
  void CheckOwnership()
  {
    if (!Valid) return;
    bool owner = view.IsOwner();
    if (owner && !wasOwner)
    {
      ownerSince = Time.time;
      // Marks every seat as just seen, so claims inherited from the previous owner are not expired
      // before their occupants can pulse.
      for (int i = 0; i < 4; i++) seen[i] = Time.time;
      command = Vector3.zero; lastCommand = -10f; holdHeight = body.position.y; climbing = false; throttle = 0f;
      heat = Mathf.Clamp01(view.GetZDO().GetFloat(HeatKey, 0.5f));
      wind = EnvMan.instance ? EnvMan.instance.GetWindForce() * BalloonMotion.WindSpeed * Mathf.Clamp(BepInExPlugin.BalloonWindScale.Value, 0f, 2f) : Vector3.zero;
      wind.y = 0f;
    }
    wasOwner = owner;
  }

  /// <summary>
  /// Accepts an RPC only on the owner, and only when the given ZDOID is a player whose ZDO is owned
  /// by the sending peer; otherwise it returns null and the handler ignores the call.
  /// </summary>
  Player Sender(long sender, ZDOID id)
  {
    if (!Valid || !view.IsOwner() || id == ZDOID.None || !ZNetScene.instance) return null;
    var go = ZNetScene.instance.FindInstance(id);
    if (!go) return null;
    var nv = go.GetComponent<ZNetView>();
    var player = go.GetComponent<Player>();
    return player && nv && nv.IsValid() && nv.GetZDO().GetOwner() == sender ? player : null;
  }

  static ZDOID Identity(Player player)
  {
    var nv = player ? player.GetComponent<ZNetView>() : null;
    return nv && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;
  }

  public int AttachedSeat(Player player)
  {
    if (!player || !player.IsAttached()) return -1;
    var p = player.GetAttachPoint();
    for (int i = 0; i < 4; i++) if (p && p == seats[i]) return i;
    return -1;
  }
  public void SetMovement(Vector3 movement) => localInput = movement;
  internal bool CanOperateAnchor(long sender, ZDOID id)
  {
    var p = Sender(sender, id);
    if (!p || p.IsDead() || p.IsTeleporting()) return false;
    // The pilot may work the anchor while within 4 m of seat 0; otherwise only the creator may,
    // standing within 4.5 m of the balloon and not seated.
    if (view.GetZDO().GetZDOID(Key(0)) == id && Vector3.Distance(p.transform.position, seats[0].position) < 4f) return true;
    return p.GetPlayerID() == Creator && Vector3.Distance(p.transform.position, transform.position) < 4.5f && !p.IsAttached();
  }

  public void RequestSeat(int index)
  {
    var player = Player.m_localPlayer;
    if (!Valid || !player || index < 0 || index >= 4 || player.IsAttached() || player.IsDead() || player.IsTeleporting()
        || player.IsEncumbered() || Vector3.Distance(player.transform.position, seats[index].position) > 3.5f) return;
    // An unanswered request blocks further requests for 4 s.
    if (pending >= 0 && Time.time - pendingAt < 4f) return;
    pending = index; pendingAt = Time.time;
    view.InvokeRPC(SeatRequest, Identity(player), index);
  }

  void OnSeatRequest(long sender, ZDOID id, int index)
  {
    CheckOwnership();
    var player = Sender(sender, id);
    if (!player || index < 0 || index >= 4 || player.IsDead() || player.IsTeleporting() ||
        Vector3.Distance(player.transform.position, seats[index].position) > 3.5f) return;
    int current;
    // A player who already holds a different seat is refused silently; re-requesting the same seat
    // falls through and is granted again.
    for (current = 0; current < 4; current++) if (view.GetZDO().GetZDOID(Key(current)) == id && current != index) return;
    var existing = view.GetZDO().GetZDOID(Key(index));
    if (existing != ZDOID.None && existing != id) { view.InvokeRPC(sender, Notice, "Это место уже занято"); return; }
    view.GetZDO().Set(Key(index), id);
    seen[index] = Time.time;
    view.InvokeRPC(sender, Grant, index);
  }

  void OnGrant(long sender, int index)
  {
    if (!Valid || sender != view.GetZDO().GetOwner() || index < 0 || index >= 4) return;
    var player = Player.m_localPlayer;
    if (!player) return;
    // A grant for the seat the player already sits in is a pulse acknowledgement and only
    // refreshes lastAck.
    if (AttachedSeat(player) == index) { lastAck = Time.time; return; }
    // Grants that arrive late, unrequested or while the player can no longer sit are handed back,
    // so the owner does not keep a claim with nobody seated.
    if (pending != index || Time.time - pendingAt > 4f || player.IsAttached() || player.IsDead() ||
        player.IsTeleporting() || Vector3.Distance(player.transform.position, seats[index].position) > 3.5f)
    {
      view.InvokeRPC(ReleaseSeat, Identity(player), index);
      return;
    }
    pending = -1; localSeat = index; lastAck = Time.time; nextPulse = 0f;
    // Even seats sit 0.91 m to one side and odd seats 0.91 m to the other; for example, seat 3
    // gets x = -0.91.
    var offset = new Vector3(index % 2 == 0 ? 0.91f : -0.91f, -0.4f, 0f);
    player.AttachStart(seats[index], gameObject, true, false, true, "attach_chair", offset, null);
  }

  void OnPulse(long sender, ZDOID id, int index)
  {
    var player = Sender(sender, id);
    if (!player || index < 0 || index >= 4 || player.IsDead() || view.GetZDO().GetZDOID(Key(index)) != id ||
        Vector3.Distance(player.transform.position, seats[index].position) > 4f) return;
    // The reply grant is what keeps the client's lastAck fresh.
    seen[index] = Time.time;
    view.InvokeRPC(sender, Grant, index);
  }

  void OnRelease(long sender, ZDOID id, int index)
  { if (!Sender(sender, id) || index < 0 || index >= 4 || view.GetZDO().GetZDOID(Key(index)) != id) return; ClearSeat(index); }

  void ClearSeat(int index)
  {
    view.GetZDO().Set(Key(index), ZDOID.None);
    // Freeing the pilot seat drops any steering command at once.
    if (index == 0) { command = Vector3.zero; lastCommand = -10f; }
  }

  void OnInput(long sender, ZDOID id, Vector3 input)
  {
    var player = Sender(sender, id);
    if (!player || player.IsDead() || view.GetZDO().GetZDOID(Key(0)) != id || Vector3.Distance(player.transform.position, seats[0].position) > 4f) return;
    // Each axis goes through BalloonMotion.Axis before it is stored, and the timestamp lets
    // FixedUpdate ignore commands that have gone stale.
    command = new Vector3(BalloonMotion.Axis(input.x), BalloonMotion.Axis(input.y), BalloonMotion.Axis(input.z));
    lastCommand = Time.time;
  }

  void Update()
  {
    if (!Valid) return;
    CheckOwnership();
    var player = Player.m_localPlayer;
    int attached = AttachedSeat(player);
    if (player && attached >= 0 && !player.IsDead())
    {
      localSeat = attached;
      // With no acknowledgement for 6 s, about 30 missed pulses, the player is detached locally.
      if (Time.time - lastAck > 6f) { player.AttachStop(); player.Message(MessageHud.MessageType.Center, "Потеряна связь с воздушным шаром"); }
      else if (Time.time >= nextPulse)
      {
      nextPulse = Time.time + 0.2f;
      var id = Identity(player);
      view.InvokeRPC(Pulse, id, attached);
      if (attached == 0)
      {
        Vector3 axes = Vector3.zero;
        if (!BepInExPlugin.InputBlocked())
        {
          axes = new Vector3(localInput.x, 0f, localInput.z);
          // y is +1 for up, -1 for down, and 0 when both keys or neither are held.
          axes.y = (ZInput.GetKey(BepInExPlugin.BalloonUpKey.Value) ? 1 : 0) - (ZInput.GetKey(BepInExPlugin.BalloonDownKey.Value) ? 1 : 0);
        }
        view.InvokeRPC(Input, id, axes);
      }
      }
    }
    else if (localSeat >= 0 && player) { view.InvokeRPC(ReleaseSeat, Identity(player), localSeat); localSeat = -1; localInput = Vector3.zero; }
    // Claims with no pulse for over 7 s are cleared, but only once this peer has owned the balloon
    // for 7 s.
    if (view.IsOwner())
      for (int i = 0; i < 4; i++) if (SeatOccupied(i) && Time.time - seen[i] > 7f && Time.time - ownerSince > 7f) ClearSeat(i);
  }
  void FixedUpdate()
  {
    if (!Valid) return;
    CheckOwnership();
    // Only the owner simulates, and a kinematic body is left untouched.
    if (!view.IsOwner() || body.isKinematic) return;
    var cmd = SeatOccupied(0) && BalloonMotion.Live(Time.time, lastCommand) ? command : Vector3.zero;
    float delta = Time.fixedDeltaTime;
    // While climbing, the hold height follows the balloon; on release it is set 0.6 s ahead on the
    // current vertical speed, e.g. at y = 100 rising 2 m/s it becomes 101.2.
    if (Mathf.Abs(cmd.y) > .01f) { climbing = true; holdHeight = body.position.y; } else if (climbing) { holdHeight = body.position.y + body.linearVelocity.y * .6f; climbing = false; }
    throttle = BalloonMotion.Approach(throttle, cmd.z, BalloonMotion.ThrottleRate * delta);
    // Heat moves toward the burner target by at most 0.28 per second.
    heat = BalloonMotion.Approach(heat, BalloonMotion.BurnerTarget(cmd.y, holdHeight - body.position.y, body.linearVelocity.y), .28f * delta);
    Vector3 target = EnvMan.instance ? EnvMan.instance.GetWindForce() * BalloonMotion.WindSpeed * Mathf.Clamp(BepInExPlugin.BalloonWindScale.Value, 0f, 2f) : Vector3.zero;
    target.y = 0f;
    // Every 0.5 s a ray is cast 18 m upwind from 5.8 m above the pivot; hitting any collider
    // outside the balloon cuts the wind to 20%.
    if (Time.time >= nextShelterCheck)
    {
      nextShelterCheck = Time.time + .5f; shelter = 1f;
      if (target.sqrMagnitude > .0001f)
        foreach (var h in Physics.RaycastAll(transform.TransformPoint(new Vector3(0f, 5.8f, 0f)), -target.normalized, 18f, BalloonAnchor.WorldMask, QueryTriggerInteraction.Ignore))
          if (h.collider && !h.collider.transform.IsChildOf(transform)) { shelter = .2f; break; }
    }
    // Wind changes by at most 0.25 m/s per second, so gusts and shelter changes ease in.
    wind = Vector3.MoveTowards(wind, target * shelter, .25f * delta);
    Vector3 relative = wind - body.linearVelocity; relative.y = 0f;
    // Drag acts along the horizontal difference between wind and body velocity, scaled by
    // BalloonMotion.WindDrag of its size.
    Vector3 drag = relative.sqrMagnitude > 1e-6f ? relative.normalized * BalloonMotion.WindDrag(relative.magnitude) : Vector3.zero;
    Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
    body.AddForce(drag + forward * (throttle * BalloonMotion.Thrust), ForceMode.Acceleration);
    // Lift first cancels gravity exactly, so vertical motion comes only from the heat-dependent
    // term.
    float lift = -Physics.gravity.y + BalloonMotion.VerticalAcceleration(heat, body.linearVelocity.y);
    body.AddForce(Vector3.up * lift, ForceMode.Acceleration);
    float liquid = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
    // Depth below the water surface is clamped to 0–1 m; e.g. water at 10 and body at 9.45 gives
    // 0.5, an upward push of 6 plus damping only of downward speed.
    float submerged = Mathf.Clamp01(liquid - (body.position.y + .05f));
    if (submerged > 0f) body.AddForce(Vector3.up * (submerged * 12f - Mathf.Min(0f, body.linearVelocity.y) * submerged * 2f), ForceMode.Acceleration);
    // Righting torque is stronger (30 rather than 12) once the up axis tilts below 0.85.
    var upright = Vector3.Cross(transform.up, Vector3.up) * (transform.up.y < .85f ? 30f : 12f);
    // When nearly upside down the cross product is close to zero, so a push about the forward axis
    // starts the roll back.
    if (transform.up.y < -.9f && upright.sqrMagnitude < .04f) upright = transform.forward * 20f;
    var wanted = upright + Vector3.Cross(Vector3.up, drag) * .45f + transform.forward * (Mathf.Sin(Time.time * 1.1f) * wind.magnitude * .012f);
    var damping = Vector3.ProjectOnPlane(body.angularVelocity, Vector3.up) * 5f;
    // Yaw follows cmd.x at 1.25 and is damped by twice the current yaw rate.
    body.AddTorque(wanted - damping + Vector3.up * (cmd.x * 1.25f - body.angularVelocity.y * 2f), ForceMode.Acceleration);
    // Heat is written to the ZDO every 0.15 s so other peers and any later owner read the current
    // value.
    if (Time.time >= nextHeatSync) { nextHeatSync = Time.time + .15f; view.GetZDO().Set(HeatKey, heat); }
  }
  public bool Occupied()
  {
    // Counts a seat as occupied if it has a recorded claim or if any player is attached to it, so
    // a cleared claim with someone still seated still counts.
    for (int i = 0; i < 4; i++) if (SeatOccupied(i)) return true;
    foreach (var player in Player.GetAllPlayers()) if (AttachedSeat(player) >= 0) return true;
    return false;
  }
  public void RequestTransport(bool despawn)
  {
    if (!Valid || !Player.m_localPlayer) return;
    // The trunk is closed and saved before the request, because the owner may destroy or move the
    // balloon.
    var trunk = GetComponent<BalloonTrunk>(); if (trunk) trunk.CloseAndPersist();
    view.InvokeRPC(Transport, Identity(Player.m_localPlayer), despawn);
  }
  void OnNotice(long sender, string message)
  {
    if (Valid && sender == view.GetZDO().GetOwner() && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
  }
  void OnTransport(long sender, ZDOID id, bool despawn)
  {
    var player = Sender(sender, id);
    // Only the creator, alive and not teleporting, may transport the balloon.
    if (!player || Creator != player.GetPlayerID() || player.IsDead() || player.IsTeleporting()) return;
    if (Occupied()) { view.InvokeRPC(sender, Notice, "Сначала все должны покинуть места в шаре"); return; }
    foreach (var other in Player.GetAllPlayers())
    {
      var local = transform.InverseTransformPoint(other.transform.position);
      // Anyone standing inside the basket's local box (±1.9 m wide, ±2 m long, from -0.4 to 3 m
      // high) blocks transport.
      if (Mathf.Abs(local.x) < 1.9f && Mathf.Abs(local.z) < 2f && local.y > -.4f && local.y < 3f)
      {
        view.InvokeRPC(sender, Notice, "Корзина должна быть пустой");
        return;
      }
    }
    if (despawn)
    {
      var trunk = GetComponent<BalloonTrunk>(); if (trunk) trunk.CloseAndPersist();
      ZNetScene.instance.Destroy(gameObject);
      return;
    }
    Vector3 point;
    if (!BepInExPlugin.BalloonSpawnPosition(player, gameObject, out point))
    {
      view.InvokeRPC(sender, Notice, "Для шара нужна открытая площадка без крыши и деревьев");
      return;
    }
    var anchor = GetComponent<BalloonAnchor>();
    // The anchor is reset before the move and dropped again after it, around the new position.
    if (anchor) anchor.ResetForRecall();
    body.position = point;
    body.rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
    body.linearVelocity = body.angularVelocity = Vector3.zero;
    // The ZDO is updated along with the body, so other peers see the new pose directly.
    view.GetZDO().SetPosition(point); view.GetZDO().SetRotation(body.rotation);
    holdHeight = point.y; climbing = false; throttle = 0f;
    wind = Vector3.zero; body.WakeUp();
    if (anchor) anchor.DropAfterRecall();
  }
  /// <summary>
  /// A local player still seated when the balloon is destroyed is detached.
  /// </summary>
  void OnDestroy() { var p = Player.m_localPlayer; if (p && AttachedSeat(p) >= 0) p.AttachStop(); }
}
