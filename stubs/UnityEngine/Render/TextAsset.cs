// Stand-in for UnityEngine's TextAsset (a text file asset), written from the mod's calls: it holds its text.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }

        public string text { get; }
    }
}
