// Stand-in for the host engine's UnityEngine assembly, which is not here and is not rebuilt: only
// the members that the patcher and the stand-in game use. One method of each name, because the
// patcher takes the first one that it finds.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Material
    {
        private readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();

        public void SetTextureOffset(string name, Vector2 value)
        {
            offsets[name] = value;
        }

        public Vector2 GetTextureOffset(string name)
        {
            return offsets[name];
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            scales[name] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            return scales[name];
        }
    }
}
