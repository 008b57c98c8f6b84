// Stand-in for the game's GameCamera (assembly_valheim), written from the mod's calls: the player's camera.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
    }
}
