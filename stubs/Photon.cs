// Stand-in for Photon PUN, which can't be had here. No other player is here, so an RPC to the
// others reaches nobody: the call is printed.
using System;

namespace Photon.Pun
{
    public enum RpcTarget { Others }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine($"[Photon] RPC {methodName}({string.Join(", ", parameters)}) to {target} from {gameObject.name}");
        }
    }
}
