// Stand-in for Unity's TextAsset: the text of a file under Resources.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }

        public string text { get; }
    }
}
