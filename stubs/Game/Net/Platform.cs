// Stand-in for the game's platform layer (assembly_valheim): namespace Splatform (PlatformUserID, SaveDataAccess,
// UnmountMode), UserInfo, and namespace SoftReferenceableAssets, written from the mod's calls.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string userID) { m_userID = userID ?? ""; }
        public override string ToString() => m_userID ?? "";
    }

    public enum SaveDataAccess { Local, Cloud }
    public enum UnmountMode { Auto, Force }
}

namespace SoftReferenceableAssets
{
    // A reference to an asset loaded on demand; here the asset is always held.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public SoftReference(T asset) { Asset = asset; }
        public bool IsValid => Asset != null;
        public void Load() { }
        public void Release() { }
    }
}

public class UserInfo
{
    public string Name;
    public Splatform.PlatformUserID UserId;
}
