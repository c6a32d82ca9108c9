// Stand-in for the game's player types (SpaceCraft.PlayerMainController, PlayerCanAct,
// PlayerInputDispatcher): the local player, whether it may move, and its input map.
using UnityEngine;
using UnityEngine.InputSystem;

namespace SpaceCraft
{
    public class PlayerMainController : MonoBehaviour
    {
        // The local, spawned player unless the host says otherwise.
        public bool IsOwner { get; set; } = true;
        public bool IsSpawned { get; set; } = true;

        public PlayerCanAct GetPlayerCanAct() { return GetComponent<PlayerCanAct>(); }

        public void SetPlayerPlacement(Vector3 position, Quaternion rotation, bool teleport)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }

    public class PlayerCanAct : MonoBehaviour
    {
        public bool canMove = true;              // set by the host
        public bool canMoveAfterStart = true;    // set by the host

        public bool GetCanMove() { return canMove; }
        public bool GetCanMoveAfterStart() { return canMoveAfterStart; }
    }

    public class PlayerInputDispatcher : MonoBehaviour
    {
        public InputActionAsset inputMap;   // set by the host
    }
}
