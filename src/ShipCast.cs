/*
 * Runs the local player's timed ship actions (packing, deploying, upgrading, naming, sounding the
 * horn, portal work) as coroutines on the plugin instance, and shows their progress in the game's
 * own action progress bar. Each Begin method calls CheckPlayer up front, then hands an inner
 * iterator and a cleanup callback to Start, which drives the iterator, reports exceptions to the
 * player and then resets shared state. Five of the six Begin methods first request a token
 * reservation from the object's ShipPackingAccess and poll for up to 5 real seconds until it is
 * owned. Most then run Countdown, which re-validates every frame. The static ProgressName,
 * Progress and equipAnimation fields link the running cast to the Harmony prefix and to Reset.
 * ShipCastVisualRelay broadcasts cast phases to peers so they can draw a marker, and ShipCastSound
 * plays a one-shot sound.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortableShips;

internal static class ShipCast
{
    /// <summary>
    /// Default cast length in seconds; callers can replace it with a value from
    /// ShipAddonAPI.CastSeconds.
    /// </summary>
    internal const float Duration = 2.5f;
    /// <summary>
    /// An empty string means no cast is showing, so the prefix lets the native progress logic run.
    /// </summary>
    internal static string ProgressName = "";
    /// <summary>
    /// Fraction from 0 to 1, written each frame by Countdown or by the deployment loop.
    /// </summary>
    internal static float Progress;
    /// <summary>
    /// Kept so Reset can switch the "equipping" animation bool off again, even when the cast ends
    /// through an exception.
    /// </summary>
    private static ZSyncAnimation equipAnimation;

    /// <summary>
    /// Passed out as the action data whenever the custom bar is shown, so the bar gets a duration
    /// to work with.
    /// </summary>
    private static readonly Player.MinorActionData Display = new Player.MinorActionData
    {
        m_duration = Duration
    };

    [HarmonyPatch]
    private static class EquipBarProgress
    {
        /// <summary>
        /// Selects the GetActionProgress overload whose three parameters are all by-ref (string,
        /// float, MinorActionData).
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Player), "GetActionProgress", new[]
            {
                typeof(string).MakeByRefType(),
                typeof(float).MakeByRefType(),
                typeof(Player.MinorActionData).MakeByRefType()
            });
        }

        /// <summary>
        /// Only for the local player during an active cast: fills the out values from the shared
        /// fields and returns false so the original method is skipped. In every other case it
        /// returns true and the game computes its own progress.
        /// </summary>
        private static bool Prefix(Player __instance, ref string name, ref float progress,
            ref Player.MinorActionData data)
        {
            if (__instance != Player.m_localPlayer || string.IsNullOrEmpty(ProgressName)) return true;
            name = ProgressName;
            progress = Progress;
            data = Display;
            return false;
        }
    }

    /// <summary>
    /// Validation that can fail immediately happens before Start. The finished flag makes cleanup
    /// send phase 0 (clear marker) only when the shrink did not complete, because a phase 0 sent
    /// after phase 2 would destroy the finish effect. The reservation is released on every exit
    /// while the access component still exists.
    /// </summary>
    internal static void BeginPacking(Player player)
    {
        CheckPlayer(player);
        Ship ship = ShipPackingService.AimedShip(player);
        InputAndFeedback.Require(ship, "Aim directly at a nearby Karve, Longship or Drakkar.");
        ShipPackingService.ValidateTarget(player, ship);
        var access = ship.GetComponent<ShipPackingAccess>();
        InputAndFeedback.Require(access, "Ship is still initializing. Try again shortly.");
        var view = ship.GetComponent<ZNetView>();
        var token = TransactionJournal.NewId();
        bool finished = false;
        Start(Operation(), () =>
        {
            if (!finished) ShipCastVisualRelay.Send(player, 0);
            if (access) access.Release(token);
        });

        IEnumerator Operation()
        {
            access.BeginRequest(token, false);
            // Real time is used, so the 5 second limit does not depend on game time scale or frame
            // rate.
            float until = Time.realtimeSinceStartup + 5f;
            while (!ShipPackingAccess.OwnsReservation(view, token))
            {
                CheckPlayer(player);
                ShipPackingService.ValidateTarget(player, ship);
                // A rejection reported by the ship aborts the wait with that rejection text as the
                // message.
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection), access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < until,
                    "Ship did not respond. Try shrinking again.");
                yield return null;
            }

            equipAnimation = player.GetComponent<ZSyncAnimation>();
            InputAndFeedback.Require(equipAnimation,
                "Player equip animation is not ready. Try again shortly.");
            // The cast length is read from the ship's ZDO, with Duration as the fallback.
            float seconds = ShipAddonAPI.CastSeconds(view.GetZDO(), Duration);
            var label = ShipIdentification.FromShip(ship).Label;
            // This closure runs before, during and after each countdown frame. It cancels the cast
            // if the player, the target or the reservation changes, and it resends the phase 1
            // marker at the ship's pose. The relay throttles those sends to one every 0.15 s.
            IEnumerator cast = Countdown("Shrinking " + label, () =>
            {
                CheckPlayer(player);
                ShipPackingService.ValidateTarget(player, ship);
                InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token),
                    "Ship reservation changed. Try shrinking again.");
                equipAnimation.SetBool("equipping", true);
                ShipCastVisualRelay.Send(player, 1, ship.transform.position, ship.transform.rotation);
            }, true, seconds);
            while (cast.MoveNext()) yield return cast.Current;
            // Clears the bar and the animation before Pack, so they are already clear if Pack
            // throws.
            Reset();
            // The pose is read before Pack so the phase 2 effect appears where the ship stood when
            // packing began.
            var shrinkPoint = ship.transform.position;
            var shrinkFacing = ship.transform.rotation;
            ShipPackingService.Pack(player, ship, token);
            finished = true;
            ShipCastVisualRelay.Send(player, 2, shrinkPoint, shrinkFacing);
        }
    }

    /// <summary>
    /// Unlike packing, no reservation is taken here. Each frame the loop re-checks the player,
    /// confirms the item is still in the inventory and recomputes the water placement, so the
    /// marker follows the player's aim.
    /// </summary>
    internal static void BeginDeployment(Player player, Inventory source, ItemDrop.ItemData item)
    {
        CheckPlayer(player);
        string label = ShipIdentification.FromItem(item).Label;
        bool finished = false;
        Vector3 position = default;
        Quaternion rotation = Quaternion.identity;
        Start(Operation(), () =>
        {
            if (!finished) ShipCastVisualRelay.Send(player, 0);
        });

        IEnumerator Operation()
        {
            equipAnimation = player.GetComponent<ZSyncAnimation>();
            InputAndFeedback.Require(equipAnimation,
                "Player equip animation is not ready. Try again shortly.");
            // The elapsed time grows only on frames where placement succeeds; a failed frame
            // resets it to zero.
            float elapsed = 0;
            float loadingSince = -1;
            float seconds = Duration;
            bool playedSound = false;
            bool markerShown = false;
            while (true)
            {
                CheckPlayer(player);
                InputAndFeedback.Require(player.GetInventory().ContainsItem(item),
                    "Summoning cancelled: packed ship is no longer in your inventory.");
                if (!ShipDeploymentService.TryPlacement(player, source, item, out position))
                {
                    // While water placement fails, the countdown is held at zero and any shown
                    // marker is cleared. The attempt is abandoned after 8 real seconds of
                    // continuous failure. A successful placement resets the timer.
                    if (loadingSince < 0) loadingSince = Time.realtimeSinceStartup;
                    InputAndFeedback.Require(Time.realtimeSinceStartup - loadingSince < 8f,
                        "Water terrain is taking too long to load. Aim at nearer water and try again; your packed ship is unchanged.");
                    elapsed = 0;
                    ProgressName = "Loading water terrain";
                    Progress = 0;
                    equipAnimation.SetBool("equipping", false);
                    if (markerShown)
                    {
                        ShipCastVisualRelay.Send(player, 0);
                        markerShown = false;
                    }
                    yield return null;
                    continue;
                }

                loadingSince = -1;
                // The cast length is recomputed from the item each frame. The loop exits once
                // elapsed reaches it: at 60 fps and 2.5 s that takes roughly 150 successful
                // frames.
                seconds = ShipAddonAPI.CastSeconds(item, Duration);
                if (elapsed >= seconds) break;
                // The sound plays once, on the first frame with a valid placement, and not while
                // terrain is still loading.
                if (!playedSound)
                {
                    ShipCastSound.Play();
                    playedSound = true;
                }

                ProgressName = "Summoning " + label;
                Progress = Mathf.Clamp01(elapsed / seconds);
                // The look direction is flattened to the horizontal plane. When the player looks
                // almost straight up or down, the flattened vector is near zero and cannot define
                // a facing, so the player's own rotation is used instead.
                Vector3 forward = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
                rotation = forward.sqrMagnitude < 0.001f
                    ? player.transform.rotation
                    : Quaternion.LookRotation(forward, Vector3.up);
                ShipCastVisualRelay.Send(player, 1, position, rotation);
                markerShown = true;
                equipAnimation.SetBool("equipping", true);
                yield return null;
                // Elapsed time is added after the yield, so the first shown frame reads 0
                // progress.
                elapsed += Time.deltaTime;
            }

            Reset();
            // Deploy's returned position replaces the last aimed one, so the phase 2 effect is
            // drawn where the ship was actually placed.
            position = ShipDeploymentService.Deploy(player, source, item, false);
            finished = true;
            ShipCastVisualRelay.Send(player, 2, position, rotation);
        }
    }

    /// <summary>
    /// The reservation is requested with the second argument true, and there is no countdown: once
    /// the reservation is owned, the install happens at once.
    /// </summary>
    internal static void BeginBoon(Player player, Ship ship)
    {
        CheckPlayer(player);
        SkidbladnirBoon.ValidateInstall(player, ship);
        var access = ship.GetComponent<ShipPackingAccess>();
        var view = ship.GetComponent<ZNetView>();
        string token = TransactionJournal.NewId();
        Start(Operation(), () =>
        {
            if (access) access.Release(token);
        });

        IEnumerator Operation()
        {
            access.BeginRequest(token, true);
            float until = Time.realtimeSinceStartup + 5f;
            while (!ShipPackingAccess.OwnsReservation(view, token))
            {
                CheckPlayer(player);
                SkidbladnirBoon.ValidateInstall(player, ship);
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection), access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < until,
                    "Ship did not respond. Try the upgrade again.");
                yield return null;
            }

            CheckPlayer(player);
            SkidbladnirBoon.Install(player, ship, token);
            // Busy is cleared here only on success. On failure, Start's finally block clears it
            // because the run did not complete.
            PortableShipsPlugin.Instance.Busy = false;
        }
    }

    /// <summary>
    /// Every condition must hold, or the message is passed to Require. This is called before and
    /// during each cast, so death, teleporting, menus, attacking, dodging or a queued action
    /// interrupts it.
    /// </summary>
    internal static void CheckPlayer(Player player)
    {
        InputAndFeedback.Require(player && Player.m_localPlayer == player && !player.IsDead() &&
            !player.IsTeleporting() && InputAndFeedback.CanAct(player) && !player.InAttack() &&
            !player.InDodge() && player.GetActionQueueCount() == 0,
            "Ship cast cancelled: finish your current action and close menus first.");
    }

    /// <summary>
    /// Same reservation pattern as BeginBoon, but through BeginNameRequest. When installing, the
    /// sign editor opens after a successful commit.
    /// </summary>
    internal static void BeginNaming(Player player, ShipNaming naming, bool installing, string name)
    {
        CheckPlayer(player);
        naming.Validate(player, installing, name);
        var view = naming.GetComponent<ZNetView>();
        var access = naming.GetComponent<ShipPackingAccess>();
        string token = TransactionJournal.NewId();
        Start(Operation(), () =>
        {
            if (access) access.Release(token);
        });

        IEnumerator Operation()
        {
            access.BeginNameRequest(token, installing);
            float until = Time.realtimeSinceStartup + 5f;
            while (!ShipPackingAccess.OwnsReservation(view, token))
            {
                CheckPlayer(player);
                naming.Validate(player, installing, name);
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection), access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < until,
                    "Ship did not respond. Use the sign again.");
                yield return null;
            }

            CheckPlayer(player);
            naming.Commit(player, installing, name, token);
            PortableShipsPlugin.Instance.Busy = false;
            // Edit runs after Busy is cleared.
            if (installing) naming.Edit();
        }
    }

    /// <summary>
    /// The cleanup here handles every exit. It stops the horn sound only if it started, clears the
    /// pending wind request only if it still belongs to this token (so a newer request is not
    /// wiped), releases the reservation and clears Busy.
    /// </summary>
    internal static void BeginHorn(Player player, WindHorn horn, bool installing)
    {
        CheckPlayer(player);
        horn.Validate(player, installing, true);
        var view = horn.GetComponent<ZNetView>();
        var access = horn.GetComponent<ShipPackingAccess>();
        string token = TransactionJournal.NewId();
        bool hornSound = false;
        Start(Operation(), () =>
        {
            if (hornSound && horn) horn.CastSound(false);
            if (WindHornWind.Pending == token) WindHornWind.Pending = "";
            if (access) access.Release(token);
            PortableShipsPlugin.Instance.Busy = false;
        });

        IEnumerator Operation()
        {
            access.BeginHornRequest(token, installing);
            float timeout = Time.realtimeSinceStartup + 5f;
            while (!ShipPackingAccess.OwnsReservation(view, token))
            {
                CheckPlayer(player);
                horn.Validate(player, installing, false);
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection), access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < timeout,
                    "Ship did not respond. Use the horn again.");
                yield return null;
            }

            CheckPlayer(player);
            horn.Validate(player, installing, false);
            equipAnimation = player.GetComponent<ZSyncAnimation>();
            InputAndFeedback.Require(equipAnimation,
                "Player equip animation is not ready. Try again shortly.");
            // Uses no ship sound. When sounding rather than installing, the horn's own sound
            // starts on the first validation, and hornSound records this for cleanup.
            IEnumerator cast = Countdown(
                installing ? "Installing Njörðr's Horn" : "Sounding Njörðr's Horn", () =>
                {
                    CheckPlayer(player);
                    horn.Validate(player, installing, false);
                    InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token),
                        "Horn reservation changed. Try again.");
                    equipAnimation.SetBool("equipping", true);
                    if (!installing && !hornSound)
                    {
                        hornSound = true;
                        horn.CastSound(true);
                    }
                }, false);
            while (cast.MoveNext()) yield return cast.Current;
            Reset();
            if (installing)
            {
                horn.Install(player, token);
                yield break;
            }

            // The intent goes to the journal and a transaction marker is stored on the ZDO before
            // any request is sent. If acknowledgement times out, the marker stays, which matches
            // the "ship locked" message.
            TransactionJournal.Write(token, "horn-use-intent", view.GetZDO().m_uid.ToString());
            view.GetZDO().Set("PortableShips.Transaction", "horn-use:" + token);
            WindHornWind.Pending = token;
            WindHornWind.Accepted = 0;
            WindHornWind.Error = "";
            // Starting at 0 makes the first request go out at once. After that, requests repeat
            // every 0.3 s until Accepted becomes nonzero, an Error arrives, the reservation is
            // lost, or 5 s pass.
            float nextRequest = 0;
            timeout = Time.realtimeSinceStartup + 5f;
            while (WindHornWind.Accepted == 0 && string.IsNullOrEmpty(WindHornWind.Error))
            {
                InputAndFeedback.Require(view && view.IsValid() && ShipPackingAccess.OwnsReservation(view, token),
                    "Horn use interrupted. Check the journal.");
                InputAndFeedback.Require(Time.realtimeSinceStartup < timeout,
                    "Horn acknowledgement interrupted; ship locked. Check the journal before recovery.");
                if (Time.realtimeSinceStartup >= nextRequest)
                {
                    nextRequest = Time.realtimeSinceStartup + 0.3f;
                    WindHornWind.Request(view, token);
                }

                yield return null;
            }

            // On a reported error, the ZDO marker is cleared before the error text ends the
            // operation.
            if (!string.IsNullOrEmpty(WindHornWind.Error))
            {
                view.GetZDO().Set("PortableShips.Transaction", "");
                InputAndFeedback.Require(false, WindHornWind.Error);
            }

            // The accepted ready time is written only while this client still owns the horn's ZDO.
            // The transaction marker is then cleared and a commit entry is journaled.
            InputAndFeedback.Require(view && view.IsValid() && view.IsOwner(),
                "Horn authority changed. Check the journal.");
            view.GetZDO().Set("PortableShips.WindHornReadyUtc", WindHornWind.Accepted);
            view.GetZDO().Set("PortableShips.Transaction", "");
            TransactionJournal.Write(token, "horn-use-commit",
                $"readyUtc={WindHornWind.Accepted}");
            InputAndFeedback.Say("Wind changed. Horn recharges in 15 minutes.");
        }
    }

    /// <summary>
    /// A null tag means installing or upgrading with a countdown; a non-null tag means a tag change
    /// with no countdown. The level is read once, so every later validation and the commit use the
    /// level seen when the cast began.
    /// </summary>
    internal static void BeginPortal(Player player, ShipPortal portal, string tag)
    {
        CheckPlayer(player);
        int level = portal.Level;
        portal.Validate(player, level, tag != null, false);
        if (tag != null) InputAndFeedback.Require(ShipPortalPolicy.ValidTag(tag),
            "Portal tags must be plain text, at most 10 characters.");
        var view = portal.GetComponent<ZNetView>();
        var access = portal.GetComponent<ShipPackingAccess>();
        string token = TransactionJournal.NewId();
        Start(Operation(), () =>
        {
            if (access) access.Release(token);
            PortableShipsPlugin.Instance.Busy = false;
        });

        IEnumerator Operation()
        {
            access.BeginPortalRequest(token, level, tag != null);
            float until = Time.realtimeSinceStartup + 5f;
            while (!ShipPackingAccess.OwnsReservation(view, token))
            {
                CheckPlayer(player);
                portal.Validate(player, level, tag != null, false);
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection), access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < until,
                    "Drakkar did not respond. Try the portal again.");
                yield return null;
            }

            if (tag == null)
            {
                equipAnimation = player.GetComponent<ZSyncAnimation>();
                InputAndFeedback.Require(equipAnimation,
                    "Player equip animation is not ready.");
                IEnumerator cast = Countdown(level == 0 ? "Installing wooden portal" : "Upgrading to stone portal", () =>
                {
                    CheckPlayer(player);
                    portal.Validate(player, level, false, false);
                    InputAndFeedback.Require(ShipPackingAccess.OwnsReservation(view, token),
                        "Portal reservation changed. Try again.");
                    equipAnimation.SetBool("equipping", true);
                }, false);
                while (cast.MoveNext()) yield return cast.Current;
                Reset();
            }

            CheckPlayer(player);
            portal.Commit(player, level, tag, token);
        }
    }

    /// <summary>
    /// Lets other callers run a standard countdown with the ship sound and the default Duration. It
    /// sets the equipping animation after each successful validate and resets the shared state when
    /// the countdown finishes.
    /// </summary>
    internal static IEnumerator AnimatedCountdown(Player player, string label, System.Action validate)
    {
        equipAnimation = player.GetComponent<ZSyncAnimation>();
        InputAndFeedback.Require(equipAnimation,
            "Player equip animation is not ready. Try again shortly.");
        IEnumerator cast = Countdown(label, () =>
        {
            validate();
            equipAnimation.SetBool("equipping", true);
        });
        while (cast.MoveNext()) yield return cast.Current;
        Reset();
    }

    /// <summary>
    /// The validate action runs before the sound, on every frame, and once more after the last
    /// frame, so conditions are re-checked at the moment of completion. With a 2.5 s duration at 50
    /// fps, Progress climbs to about 0.99 and never reports 1. Reset is left to callers.
    /// </summary>
    private static IEnumerator Countdown(string name, System.Action validate,
        bool playShipSound = true, float duration = Duration)
    {
        validate();
        if (playShipSound) ShipCastSound.Play();
        ProgressName = name;
        for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
        {
            validate();
            Progress = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }

        validate();
    }

    /// <summary>
    /// C# does not allow yield return inside a try block that has a catch clause. So Run calls
    /// MoveNext inside its own try/catch and yields the result outside it, which lets exceptions
    /// from the operation be caught frame by frame.
    /// </summary>
    internal static void Start(IEnumerator operation, System.Action cleanup)
    {
        PortableShipsPlugin.Instance.Busy = true;
        PortableShipsPlugin.Instance.StartCoroutine(Run());

        IEnumerator Run()
        {
            bool completed = false;
            try
            {
                while (true)
                {
                    bool advanced;
                    try
                    {
                        advanced = operation.MoveNext();
                    }
                    catch (System.Exception exception)
                    {
                        // InvalidOperationException is shown to the player with its own message
                        // and logged as info. Any other exception is logged in full, and the
                        // player sees a generic message.
                        if (exception is System.InvalidOperationException)
                            PortableShipsPlugin.Instance.LogInfo(exception.Message);
                        else PortableShipsPlugin.Instance.Error(exception.ToString());
                        InputAndFeedback.Say(exception is System.InvalidOperationException
                            ? exception.Message
                            : "Ship cast failed. Check the PortableShips log.");
                        break;
                    }

                    if (!advanced)
                    {
                        completed = true;
                        break;
                    }
                    yield return operation.Current;
                }
            }
            finally
            {
                // This runs after completion or after a caught exception. Reset always clears the
                // bar and the animation. Cleanup then runs, and the inner iterator is disposed so
                // its own finally blocks execute.
                Reset();
                try
                {
                    cleanup();
                    if (operation is System.IDisposable disposable) disposable.Dispose();
                }
                finally
                {
                    // This sits in an inner finally, so it runs even if cleanup throws. On
                    // completed runs, Busy is left as the operation or its cleanup set it.
                    if (!completed) PortableShipsPlugin.Instance.Busy = false;
                }
            }
        }
    }

    /// <summary>
    /// The field is nulled before SetBool is called, so a later Reset never touches the same
    /// animation again. The Unity bool check skips animations that have been destroyed.
    /// </summary>
    internal static void Reset()
    {
        ProgressName = "";
        Progress = 0;
        var animation = equipAnimation;
        equipAnimation = null;
        if (animation) animation.SetBool("equipping", false);
    }
}

/// <summary>
/// Per-player component that relays cast phases to every peer: 0 clears the marker, 1 shows or
/// moves the casting marker, and 2 shows the finish effect. Visuals expire on their own using
/// unscaled time.
/// </summary>
internal sealed class ShipCastVisualRelay : MonoBehaviour
{
    private const string Rpc = "PortableShips.CastVisual";
    private ZNetView view;
    private GameObject effect;
    private float expires;
    private float nextSend;
    private bool casting;

    /// <summary>
    /// Called only from the Player.Start postfix, and only when the player's network view is valid.
    /// </summary>
    internal void Initialize()
    {
        view = GetComponent<ZNetView>();
        view.Register<int, Vector3, Quaternion>(Rpc, Receive);
    }

    /// <summary>
    /// Phase 1 sends are limited to one per 0.15 s. Phases 0 and 2 always go out and also restart
    /// that window. Only the view's owner broadcasts, and send failures are logged, not thrown.
    /// </summary>
    internal void Show(int phase, Vector3 point, Quaternion facing)
    {
        if (phase == 1 && Time.unscaledTime < nextSend) return;
        nextSend = Time.unscaledTime + 0.15f;
        try
        {
            if (view && view.IsValid() && view.IsOwner())
                view.InvokeRPC(ZNetView.Everybody, Rpc, phase, point, facing);
        }
        catch (System.Exception exception) { PortableShipsPlugin.Instance.LogInfo("Cast visual relay: " + exception.Message); }
    }

    /// <summary>
    /// Ignores senders other than the ZDO owner and phases outside 0 to 2. For phases 1 and 2 it
    /// also ignores points more than 45 units from this player and quaternions with NaN parts.
    /// Writing the distance test as a negation also rejects a NaN distance.
    /// </summary>
    private void Receive(long sender, int phase, Vector3 point, Quaternion facing)
    {
        if (!view.IsValid() || sender != view.GetZDO().GetOwner() ||
            phase is < 0 or > 2) return;
        if (phase != 0 && (!(Vector3.Distance(transform.position, point) <= 45f) ||
            float.IsNaN(facing.x) || float.IsNaN(facing.y) ||
            float.IsNaN(facing.z) || float.IsNaN(facing.w))) return;
        // Repeated phase 1 messages move the existing marker, raised 0.2 units, and extend its
        // life by 0.8 s. If sends stop for 0.8 s, Update removes it.
        if (phase == 1 && casting && effect)
        {
            effect.transform.SetPositionAndRotation(point + Vector3.up * 0.2f, facing);
            expires = Time.unscaledTime + 0.8f;
            return;
        }

        // Any other case replaces the current effect. Phase 0 leaves nothing, phase 1 creates a
        // marker that lives 0.8 s, and phase 2 creates a finish effect that lives 1.8 s.
        if (effect) Destroy(effect);
        casting = phase == 1;
        effect = phase == 0 ? null
            : ShipShrinkVisual.Create(point, facing, phase == 2);
        expires = Time.unscaledTime + (casting ? 0.8f : 1.8f);
    }

    private void Update()
    {
        if (effect && Time.unscaledTime >= expires)
        {
            Destroy(effect);
            effect = null;
            casting = false;
        }
    }

    private void OnDestroy()
    {
        if (effect) Destroy(effect);
    }

    /// <summary>
    /// Does nothing when the player has no relay, which happens when its view was not valid at
    /// Start.
    /// </summary>
    internal static void Send(Player player, int phase,
        Vector3 point = default, Quaternion facing = default)
    {
        if (player)
            player.GetComponent<ShipCastVisualRelay>()?.Show(phase, point, facing);
    }

    /// <summary>
    /// Adds the relay to every player object when it starts, so each peer's copy of a player can
    /// receive that player's cast visuals.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Start")]
    private static class RegisterRelay
    {
        private static void Postfix(Player __instance)
        {
            var view = __instance.GetComponent<ZNetView>();
            if (view && view.IsValid())
                __instance.gameObject.AddComponent<ShipCastVisualRelay>().Initialize();
        }
    }
}

/// <summary>
/// Plays a one-shot sound at the local player's center point. Failures are caught, and only the
/// first one in a session is logged.
/// </summary>
internal static class ShipCastSound
{
    private static bool reported;

    internal static void Play()
    {
        try
        {
            var player = Player.m_localPlayer;
            // With no local player or no scene, it returns quietly without reporting anything.
            if (!player || !ZNetScene.instance) return;
            GameObject prefab = Jotunn.Managers
                .PrefabManager.Instance.GetPrefab("sfx_demister_start");
            // A missing prefab is turned into an exception so it goes through the same report-once
            // path.
            if (!prefab) throw new System.InvalidOperationException(
                "Native wisplight summon sound unavailable.");
            var effect = new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData
                {
                    m_prefab = prefab, m_enabled = true
                }}
            };
            effect.Create(player.GetCenterPoint(), Quaternion.identity, null, 1, -1, default(ZDOID));
        }
        catch (System.Exception exception)
        {
            if (reported) return;
            reported = true;
            PortableShipsPlugin.Instance.Error("Ship cast sound: " + exception.Message);
        }
    }
}
