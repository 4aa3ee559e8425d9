// Stand-in for Photon PUN, the game's network (not the real one): views, RPCs run on this machine only.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All }

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

public readonly struct PhotonMessageInfo
{
    public PhotonMessageInfo(bool sentByMasterClient) => SentByMasterClient = sentByMasterClient;
    public bool SentByMasterClient { get; }
}

public static class PhotonNetwork
{
    // Host-side: whether this machine is the master client (set by the game's mode).
    public static bool IsMasterClient = true;
}

public class PhotonView : MonoBehaviour
{
    private static readonly Dictionary<int, PhotonView> Views = new();
    private static int _lastId;

    public int ViewID { get; private set; }

    private void Awake()
    {
        ViewID = ++_lastId;
        Views[ViewID] = this;
    }

    private void OnDestroy() => Views.Remove(ViewID);

    public static PhotonView Find(int viewID) =>
        Views.TryGetValue(viewID, out var view) && view != null ? view : null;

    // Every RpcTarget includes this machine, so the call runs here on each component that has the method.
    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        foreach (var component in GetComponentsInChildren<MonoBehaviour>(true))
        {
            var method = component.gameObject == gameObject ? component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (method == null || method.GetCustomAttribute<PunRPC>() == null)
            {
                continue;
            }
            var declared = method.GetParameters();
            var args = new object[declared.Length];
            for (int i = 0; i < declared.Length; i++)
            {
                if (i < parameters.Length)
                {
                    args[i] = parameters[i];
                }
                else if (declared[i].ParameterType == typeof(PhotonMessageInfo))
                {
                    args[i] = new PhotonMessageInfo(PhotonNetwork.IsMasterClient);
                }
                else
                {
                    args[i] = declared[i].HasDefaultValue ? declared[i].DefaultValue : null;
                }
            }
            method.Invoke(component, args);
        }
    }
}
