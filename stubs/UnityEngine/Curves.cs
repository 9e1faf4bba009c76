// Stand-in for Unity's AnimationCurve and Gradient: keys with plain linear interpolation, written from what the plugin calls.
using System.Linq;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this()
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private Keyframe[] k = new Keyframe[0];

        // Kept sorted by time.
        public AnimationCurve(params Keyframe[] keys)
        {
            k = (keys ?? new Keyframe[0]).OrderBy(x => x.time).ToArray();
        }

        // Straight lines between keys, held flat before the first and after the last; 0 with no keys.
        public float Evaluate(float time)
        {
            if (k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            for (int i = 1; i < k.Length; i++)
            {
                if (time < k[i].time)
                {
                    Keyframe a = k[i - 1], b = k[i];
                    // Only straight lines between keys here; Unity's AnimationCurve interpolates
                    // with Hermite curves shaped by each key's in and out tangents, which this
                    // Keyframe does not carry.
                    return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            }
            return k[k.Length - 1].value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        // A new gradient is plain opaque white.
        private GradientColorKey[] ck = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] ak = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// Setter only in this stub; Unity's Gradient also lets the colour and alpha keys be read
        /// back.
        /// </summary>
        public GradientColorKey[] colorKeys
        {
            set => ck = (value ?? new GradientColorKey[0]).OrderBy(x => x.time).ToArray();
        }

        public GradientAlphaKey[] alphaKeys
        {
            set => ak = (value ?? new GradientAlphaKey[0]).OrderBy(x => x.time).ToArray();
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Colour and alpha are interpolated separately over their own keys.
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (ck.Length > 0)
            {
                int i = Span(ck.Length, n => ck[n].time, time, out float f);
                c = Color.Lerp(ck[i].color, ck[System.Math.Min(i + 1, ck.Length - 1)].color, f);
            }
            float a = 1f;
            if (ak.Length > 0)
            {
                int i = Span(ak.Length, n => ak[n].time, time, out float f);
                a = Mathf.Lerp(ak[i].alpha, ak[System.Math.Min(i + 1, ak.Length - 1)].alpha, f);
            }
            return new Color(c.r, c.g, c.b, a);
        }

        // The key at or before time and the fraction of the way to the next one.
        private static int Span(int count, System.Func<int, float> at, float time, out float f)
        {
            f = 0f;
            if (time <= at(0)) return 0;
            for (int i = 1; i < count; i++)
            {
                if (time < at(i))
                {
                    f = (time - at(i - 1)) / (at(i) - at(i - 1));
                    return i - 1;
                }
            }
            return count - 1;
        }
    }
}
