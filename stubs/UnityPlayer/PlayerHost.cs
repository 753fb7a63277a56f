// Stand-in for the Unity player's main loop: loads the launcher's scene, bakes its authoring
// components into the default world, runs frames (Start, Update, the world's systems, OnGUI,
// end-of-frame destruction) and applies the typed commands that README.md lists.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using NORREDOR.DOTS.Playable;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityPlayer
{
    /// <summary>
    /// The constructor replaces the default world, resets the loop, loads the scene and bakes every
    /// MonoBehaviour found on its game objects. Apart from wait, which runs frames, the commands
    /// mostly set input for later frames: held maps each button to the frames it stays down, so
    /// "hold w 3" keeps W down for three frames and releases it on the fourth, while look feeds the
    /// mouse delta of a single frame. Each Frame sets the buttons, hands the time step (fixed, or
    /// measured and slept up to 1/60 s) to PlayerLoop, and runs Update, the world's systems and
    /// OnGUI in that order. RunFrames stops early once Application.Quit has set a code.
    /// </summary>
    public sealed class PlayerHost
    {
        public const string PersistentDataPathVariable = Application.PersistentDataPathVariable;
        private const double PacedFrameSeconds = 1d / 60d;
        private readonly Dictionary<ButtonControl, int> held = new Dictionary<ButtonControl, int>();
        private readonly HashSet<ButtonControl> releaseFirst = new HashSet<ButtonControl>();
        private readonly double fixedFrameSeconds;
        private readonly TextWriter output;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly World world;
        private Vector2 look;
        private double lastFrameAt;

        /// <summary>
        /// Loads "playable" or "profile". With a fixed frame time the frames are simulated at that
        /// step and unpaced (tests); without one, time is real and paced at 60 frames a second
        /// unless the game turns vSync off and sets targetFrameRate -1.
        /// </summary>
        public PlayerHost(string scene, double? fixedFrameSeconds = null, TextWriter output = null)
        {
            this.fixedFrameSeconds = fixedFrameSeconds ?? 0d;
            this.output = output ?? Console.Out;
            World.DefaultGameObjectInjectionWorld?.Dispose();
            PlayerLoop.Reset();
            world = new World("Default World");
            World.DefaultGameObjectInjectionWorld = world;
            if (scene == "playable") RealmPlayableLauncher.LoadPlayable();
            else if (scene == "profile") RealmPlayableLauncher.LoadProfile();
            else throw new ArgumentException("The scene is 'playable' or 'profile', not '" + scene + "'.");
            var authorings = new List<MonoBehaviour>();
            foreach (GameObject gameObject in GameObject.All)
            {
                foreach (Component component in gameObject.Components)
                {
                    if (component is MonoBehaviour behaviour) authorings.Add(behaviour);
                }
            }
            BakingSystem.Bake(world, authorings);
            clock.Start();
        }

        /// <summary>The code given to Application.Quit, once the game has quit.</summary>
        public int? ExitCode => Application.quitCode;

        /// <summary>Every text that the last frame's OnGUI drew, in order.</summary>
        public IReadOnlyList<string> Screen => GUI.LastFrameTexts;

        public void Run(params string[] commands)
        {
            foreach (string command in commands) Command(command);
        }

        /// <summary>Applies one typed command; only "wait N" lets frames pass.</summary>
        public void Command(string line)
        {
            string[] parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            switch (parts[0])
            {
                case "wait": RunFrames(Count(parts, 1)); break;
                case "hold": held[Key(parts)] = Count(parts, 2); break;
                case "press": Press(Key(parts)); break;
                case "look": look = new Vector2(Number(parts, 1), Number(parts, 2)); break;
                case "aim": held[Mouse.current.rightButton] = Count(parts, 1); break;
                case "fire": Press(Mouse.current.leftButton); break;
                case "button": GUI.Click(line.Trim().Substring(6).Trim()); break;
                case "screen": foreach (string text in Screen) output.WriteLine(text); break;
                case "quit": Application.Quit(0); break;
                default: throw new FormatException("Unknown command '" + parts[0] + "'.");
            }
        }

        /// <summary>A key still down from the last frame is released and pressed again before the next frame.</summary>
        private void Press(ButtonControl control)
        {
            held[control] = 1;
            if (control.isPressed) releaseFirst.Add(control);
        }

        /// <summary>Runs frames until count have passed or the game quits.</summary>
        public void RunFrames(int count)
        {
            lastFrameAt = clock.Elapsed.TotalSeconds - PacedFrameSeconds;
            for (int i = 0; i < count && ExitCode == null; i++) Frame();
        }

        private void Frame()
        {
            double delta = fixedFrameSeconds;
            if (delta <= 0d)
            {
                bool paced = !(QualitySettings.vSyncCount == 0 && Application.targetFrameRate == -1);
                double wait = lastFrameAt + PacedFrameSeconds - clock.Elapsed.TotalSeconds;
                if (paced && wait > 0d) Thread.Sleep(TimeSpan.FromSeconds(wait));
                double now = clock.Elapsed.TotalSeconds;
                delta = now - lastFrameAt;
                lastFrameAt = now;
            }
            foreach (ButtonControl control in new List<ButtonControl>(held.Keys))
            {
                int left = held[control];
                if (releaseFirst.Remove(control)) control.Repress();
                else control.Set(left > 0);
                if (left > 0) held[control] = left - 1;
                else held.Remove(control);
            }
            Mouse.current.delta.Value = look;
            look = Vector2.zero;
            PlayerLoop.BeginFrame(delta);
            PlayerLoop.RunUpdate();
            world.Update((float)delta);
            PlayerLoop.RunGUI();
            PlayerLoop.EndFrame();
        }

        private static ButtonControl Key(string[] parts)
        {
            Keyboard keyboard = Keyboard.current;
            switch (parts.Length > 1 ? parts[1] : string.Empty)
            {
                case "w": return keyboard.wKey;
                case "a": return keyboard.aKey;
                case "s": return keyboard.sKey;
                case "d": return keyboard.dKey;
                case "c": return keyboard.cKey;
                case "e": return keyboard.eKey;
                case "i": return keyboard.iKey;
                case "r": return keyboard.rKey;
                case "v": return keyboard.vKey;
                case "space": return keyboard.spaceKey;
                case "shift": return keyboard.leftShiftKey;
                case "ctrl": return keyboard.leftCtrlKey;
                case "up": return keyboard.upArrowKey;
                case "down": return keyboard.downArrowKey;
                case "left": return keyboard.leftArrowKey;
                case "right": return keyboard.rightArrowKey;
                default: throw new FormatException("KEY is one of w a s d c e i r v space shift ctrl up down left right.");
            }
        }

        private static int Count(string[] parts, int index)
        {
            int value = (int)Number(parts, index);
            if (value < 1) throw new FormatException("N must be a positive whole number.");
            return value;
        }

        private static float Number(string[] parts, int index)
        {
            if (parts.Length <= index || !float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                throw new FormatException("'" + parts[0] + "' needs a number at position " + index + ".");
            }
            return value;
        }
    }
}
