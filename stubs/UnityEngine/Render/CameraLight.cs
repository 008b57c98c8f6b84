// Stand-in for UnityEngine's Camera, Light and Animator components, written from the mod's calls. They keep their settings; nothing draws or animates.
namespace UnityEngine
{
    /// <summary>
    /// WorldToScreenPoint returns the position unchanged in this stub, unlike Unity, which projects
    /// it through the camera onto the screen.
    /// </summary>
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        public static Camera main;

        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
    }

    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<int, object> _parameters = new System.Collections.Generic.Dictionary<int, object>();

        public bool applyRootMotion = true;

        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();

        public void SetFloat(int id, float value) => _parameters[id] = value;
        public void SetBool(int id, bool value) => _parameters[id] = value;
    }
}
