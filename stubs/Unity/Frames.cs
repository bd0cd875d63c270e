// Stand-in for Unity's player loop, Time and Input: Frames.Run advances the clocks and runs each
// active behaviour's Start once and Update every frame; keys pressed for a frame read as down in it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Return, Escape, Space, KeypadEnter,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Tab
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_next = new HashSet<KeyCode>();
        private static string s_typedNext = "";

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // What was typed this frame.
        public static string inputString { get; private set; } = "";

        // Presses a key for the next frame; a letter or a digit also types its character.
        public static void Press(KeyCode key, char typed = '\0')
        {
            s_next.Add(key);
            if (typed != '\0') s_typedNext += typed;
        }

        internal static void NextFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_next);
            s_next.Clear();
            inputString = s_typedNext;
            s_typedNext = "";
        }
    }

    public static class Frames
    {
        public const float Step = 1f / 30f;

        // Called at the start of each frame, before the behaviours' Update (the event system's turn).
        public static event System.Action BeforeUpdate;

        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.deltaTime = Step;
                Time.time += Step;
                Time.unscaledTime += Step;
                Time.realtimeSinceStartup += Step;
                Input.NextFrame();
                BeforeUpdate?.Invoke();
                List<MonoBehaviour> running = MonoBehaviour.s_running.ToList();
                foreach (MonoBehaviour b in running)
                {
                    if (b.m_destroyed || b.m_started || !b.isActiveAndEnabled) continue;
                    b.m_started = true;
                    b.Call("Start");
                }
                foreach (MonoBehaviour b in running)
                    if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) b.Call("Update");
            }
        }

        public static void Seconds(float seconds) => Run(Mathf.Max(1, (int)System.Math.Ceiling(seconds / Step - 1e-4)));
    }
}
