// Stand-in for Unity's Animator: it records the parameters it is given; playing the animation is the host's business.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class Animator : Behaviour
    {
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, int> ints = new Dictionary<string, int>();

        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;

        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInteger(string name, int value) { ints[name] = value; }
        public int GetInteger(string name) => ints.TryGetValue(name, out var v) ? v : 0;
        /// <summary>
        /// Empty in this stub, so nothing advances; Unity's Animator.Update evaluates the animator
        /// forward by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }

        protected override void OnCopied()
        {
            floats = new Dictionary<string, float>(floats);
            ints = new Dictionary<string, int>(ints);
        }
    }
}
