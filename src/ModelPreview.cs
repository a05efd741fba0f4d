using UnityEngine;

namespace HowToFishMon
{
    public static class ModelPreview
    {
        public static void Draw(Rect r, byte speciesId, bool drip) { }
        public static void Tick() { }
    }
}
