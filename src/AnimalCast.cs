/*
 * Runs the timed shrink and release actions for the local player through ShipCast coroutines.
 * Packing first wins an ownership reservation on the animal by repeatedly asking its
 * AnimalPackingAccess with a fresh token. It then plays a countdown that re-checks the player,
 * animal and reservation, and only after that packs the animal. Releasing runs the full deployment
 * checks once before starting, again from the countdown callback, and finally performs the real
 * deployment. The cleanup callbacks send visual state 0 whenever the flow ended before its
 * finished flag was set.
 */
using System.Collections;
using UnityEngine;

namespace PortableShips
{
    internal static class AnimalCast
    {
        internal static void BeginPacking(Player player, Character actor)
        {
            ShipCast.CheckPlayer(player); AnimalPackingService.Validate(player, actor);
            AnimalPackingAccess access = actor.GetComponent<AnimalPackingAccess>();
            ZNetView view = actor.GetComponent<ZNetView>();
            InputAndFeedback.Require(access, "Animal is still initializing. Try again shortly.");
            string token = TransactionJournal.NewId(); bool finished = false;
            ShipCast.Start(Wait(player, actor, view, access, token,
                () => finished = true), () =>
            {
                if (!finished) ShipCastVisualRelay.Send(player, 0, default, default);
                // A declined/unanswered request already has no owner; clear anyway if this interaction still exists.
                if (access) access.Release(token);
            });
        }
        private static IEnumerator Wait(Player player, Character actor, ZNetView view, AnimalPackingAccess access, string token, System.Action done)
        {
            // The reservation must arrive within five seconds of real time. Requests are re-sent
            // at most every 0.3 seconds while the loop yields once per frame.
            float until = Time.realtimeSinceStartup + 5, nextRequest = 0;
            while (!AnimalPackingAccess.Owns(view, token))
            {
                ShipCast.CheckPlayer(player); AnimalPackingService.Validate(player, actor);
                // An empty rejection or the value "retry" keeps waiting; any other rejection text
                // ends the wait with that text as the message.
                InputAndFeedback.Require(string.IsNullOrEmpty(access.Rejection) || access.Rejection == "retry", access.Rejection);
                InputAndFeedback.Require(Time.realtimeSinceStartup < until, "Animal did not respond. Try again after its state synchronizes.");
                if (Time.realtimeSinceStartup >= nextRequest) { nextRequest = Time.realtimeSinceStartup + .3f; access.BeginRequest(token); }
                yield return null;
            }
            IEnumerator cast = ShipCast.AnimatedCountdown(player, "Shrinking " + actor.GetHoverName(), () =>
            {
                ShipCast.CheckPlayer(player); AnimalPackingService.Validate(player, actor);
                InputAndFeedback.Require(AnimalPackingAccess.Owns(view, token), "Animal reservation changed. Try again.");
                ShipCastVisualRelay.Send(player, 1, actor.transform.position, actor.transform.rotation);
            });
            while (cast.MoveNext()) yield return cast.Current;
            // The pose is read before Pack, so the final visual uses where the animal stood.
            Vector3 position = actor.transform.position; Quaternion rotation = actor.transform.rotation;
            AnimalPackingService.Pack(player, actor, token);
            done(); ShipCastVisualRelay.Send(player, 2, position, rotation);
        }
        internal static void BeginDeployment(Player player, Inventory source, ItemDrop.ItemData item)
        {
            // The validate-only Deploy call runs every placement check before any countdown
            // starts.
            ShipCast.CheckPlayer(player); AnimalType type = AnimalIdentification.FromItem(item); AnimalDeploymentService.Deploy(player, source, item, true);
            bool finished = false; Vector3 point = default;
            ShipCast.Start(Countdown(player, source, item, type, (value, done) => { point = value; finished = done; }), () =>
            {
                if (!finished) ShipCastVisualRelay.Send(player, 0, default, default);
            });
        }
        private static IEnumerator Countdown(Player player, Inventory source, ItemDrop.ItemData item, AnimalType type, System.Action<Vector3, bool> done)
        {
            IEnumerator cast = ShipCast.AnimatedCountdown(player, "Releasing " + type.Label, () =>
            {
                ShipCast.CheckPlayer(player); Vector3 point = AnimalDeploymentService.Deploy(player, source, item, true);
                ShipCastVisualRelay.Send(player, 1, point, player.transform.rotation);
            });
            while (cast.MoveNext()) yield return cast.Current;
            // Only this call, with validation off, spawns the animal; the earlier calls just
            // return the planned root position.
            Vector3 released = AnimalDeploymentService.Deploy(player, source, item, false); done(released, true);
            ShipCastVisualRelay.Send(player, 2, released, player.transform.rotation);
        }
    }
}
