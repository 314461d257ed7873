// Stand-in for Photon PUN: this machine's player, a master client, and PhotonView.RPC delivering to the
// [PunRPC] methods of its object's components when the target includes this machine (All; MasterClient
// while this machine is master; this machine's Player), with this machine as the sender. Messages for
// other machines are recorded in PhotonNetwork.Sent and not delivered. Single player unless
// PhotonNetwork.StandInMultiplayer turns on multiplayer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }

        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public override string ToString() => $"#{ActorNumber} {NickName}";
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonView photonView { get; }
        /// <summary>
        /// The timestamp argument is dropped, unlike PUN, which keeps it for the message's sent
        /// server time.
        /// </summary>
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; photonView = view; }
    }

    /// <summary>One message as it went out: to a target group, or to one player.</summary>
    public class SentRpc
    {
        public PhotonView View;
        public string Method;
        public RpcTarget? Target;
        public Player To;
        public object[] Args;
        public bool Delivered;
        public float Time;
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; private set; } = new Player(1, "Host");
        public static Player MasterClient { get; private set; } = LocalPlayer;
        public static readonly List<Player> PlayerList = new List<Player> { LocalPlayer };
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient => !InRoom || LocalPlayer == MasterClient;
        public static readonly List<SentRpc> Sent = new List<SentRpc>();

        /// <summary>The stand-in's switch: a room with this machine as host (or as a client of another master).</summary>
        public static void StandInMultiplayer(bool on, bool localIsMaster = true)
        {
            InRoom = on;
            MasterClient = localIsMaster ? LocalPlayer : PlayerList.FirstOrDefault(p => p != LocalPlayer) ?? AddRemotePlayer("Remote host");
        }

        public static Player AddRemotePlayer(string nick)
        {
            var p = new Player(PlayerList.Max(x => x.ActorNumber) + 1, nick);
            PlayerList.Add(p);
            return p;
        }

        public static void StandInReset()
        {
            LocalPlayer = new Player(1, "Host");
            MasterClient = LocalPlayer;
            PlayerList.Clear();
            PlayerList.Add(LocalPlayer);
            InRoom = false;
            Sent.Clear();
            PhotonView.nextId = 1;
        }

        /// <summary>Hands a message to this machine as if it came from sender.</summary>
        public static void StandInReceive(PhotonView view, string method, Player sender, params object[] args) =>
            view.Deliver(method, args, sender);
    }

    public class PhotonView : MonoBehaviour
    {
        internal static int nextId = 1;
        [NonSerialized] int viewId;
        [NonSerialized] Player ownerPlayer;

        public int ViewID { get => viewId != 0 ? viewId : viewId = nextId++; set => viewId = value; }
        public Player Owner { get => ownerPlayer ?? PhotonNetwork.LocalPlayer; set => ownerPlayer = value; }
        public int OwnerActorNr => Owner.ActorNumber;

        /// <summary>
        /// This is empty here, unlike PUN, which rebuilds the view's cached list of components.
        /// This stub looks the components up again on each delivery.
        /// </summary>
        public void RefreshRpcMonoBehaviourCache() { }

        /// <summary>
        /// Outside a room this stub delivers every target to this machine, including Others, and
        /// records it as delivered. PUN instead logs an error and sends nothing when not in a room.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool here = !PhotonNetwork.InRoom || target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            PhotonNetwork.Sent.Add(new SentRpc { View = this, Method = methodName, Target = target, Args = parameters, Delivered = here, Time = UnityEngine.Time.time });
            if (here) Deliver(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            bool here = targetPlayer == PhotonNetwork.LocalPlayer;
            PhotonNetwork.Sent.Add(new SentRpc { View = this, Method = methodName, To = targetPlayer, Args = parameters, Delivered = here, Time = UnityEngine.Time.time });
            if (here) Deliver(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        internal void Deliver(string methodName, object[] args, Player sender)
        {
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          .FirstOrDefault(x => x.Name == methodName && x.GetCustomAttribute<PunRPC>() != null);
                if (m == null) continue;
                var ps = m.GetParameters();
                var call = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    call[i] = i < args.Length ? args[i]
                        : ps[i].ParameterType == typeof(PhotonMessageInfo) ? new PhotonMessageInfo(sender, 0, this)
                        : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                try { m.Invoke(c, call); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
                return;
            }
            // This throws, whereas PUN logs an error when no method on the view's object matches
            // the RPC name.
            throw new MissingMethodException($"PhotonView with ID {ViewID} has no [PunRPC] method {methodName}.");
        }
    }
}
