// Stand-in for UnityEngine.Time and Random, and for the engine's player loop that runs a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Random
    {
        internal static System.Random Source = new System.Random(1);

        public static float value => (float)Source.NextDouble();

        /// <summary>Min inclusive, max exclusive.</summary>
        public static int Range(int min, int max) => max <= min ? min : Source.Next(min, max);

        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }

    /// <summary>
    /// What the engine does each frame: advance the clock, then for every live, enabled component on an
    /// active object run Start once, FixedUpdate, Update, LateUpdate, then due Invokes and the frame's destroys.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<(MonoBehaviour Target, string Method, float Due)> Invokes =
            new List<(MonoBehaviour, string, float)>();

        public static void RunFrame(float step = 0.02f)
        {
            Time.deltaTime = step;
            Time.fixedDeltaTime = step;
            Time.time += step;

            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour.Started && behaviour.enabled && behaviour.gameObject.activeInHierarchy && behaviour)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
            }

            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Running())
                {
                    if (behaviour && behaviour.Started && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        behaviour.Send(message);
                    }
                }
            }

            foreach (var entry in Invokes.ToArray())
            {
                if (entry.Due <= Time.time && Invokes.Remove(entry) && entry.Target)
                {
                    entry.Target.Send(entry.Method);
                }
            }

            Object.FlushDestroys();
        }

        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void RunSeconds(float seconds, float step = 0.02f)
        {
            for (float passed = 0f; passed < seconds - step * 0.5f; passed += step)
            {
                RunFrame(step);
            }
        }

        private static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go && go.activeInHierarchy)
                {
                    foreach (Component component in go.Components.ToArray())
                    {
                        if (component is MonoBehaviour behaviour && behaviour && behaviour.Awoken)
                        {
                            list.Add(behaviour);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>Destroys every object and pending call, so the next world starts clean; the clock runs on.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }

            Invokes.Clear();
            Object.PendingDestroy.Clear();
            Random.Source = new System.Random(1);
        }
    }
}
