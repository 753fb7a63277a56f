// Stand-in for the engine's player loop: the phases of one frame (time, Start, Update, coroutines,
// OnGUI, end-of-frame destruction) that the host (stubs/UnityPlayer) runs in order.
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

[assembly: InternalsVisibleTo("UnityPlayer")]

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        /// <summary>Empties the scene and restores time, quit state, GUI, input and PlayerPrefs, as a new run.</summary>
        internal static void Reset()
        {
            foreach (GameObject root in GameObject.All.ToArray())
            {
                if (root != null && root.transform.parent == null) Object.DestroyImmediate(root);
            }
            GameObject.All.Clear();
            Object.ClearPending();
            Time.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            QualitySettings.vSyncCount = 1;
            GUI.BeginFrame();
            GUI.EndFrame();
            foreach (ButtonControl control in ButtonControl.All) control.Set(false);
            ButtonControl.EndFrame();
            Mouse.current.delta.Value = Vector2.zero;
        }

        internal static void BeginFrame(double deltaSeconds) => Time.Advance(deltaSeconds);

        /// <summary>Start for each behaviour not started yet, then Update, then the coroutines.</summary>
        internal static void RunUpdate()
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour.Running && !behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
            }
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour.Running && behaviour.Started) behaviour.Send("Update");
            }
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour.Running) behaviour.StepCoroutines();
            }
        }

        internal static void RunGUI()
        {
            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToArray())
            {
                if (behaviour.Running) behaviour.Send("OnGUI");
            }
            GUI.EndFrame();
        }

        internal static void EndFrame()
        {
            Object.FlushDestroyed();
            ButtonControl.EndFrame();
        }
    }
}
