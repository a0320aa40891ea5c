/*
 * Reads a text file of frame animations once, on first use, into a cached list, and plays an
 * animation by id by rewriting one console line frame after frame. Load files each non-empty,
 * non-comment line under the latest header line. PlayAnimation looks the animation up, picks the
 * frame order and sleeps between frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Megabot.Data;

namespace Megabot.Console
{
    /// <summary>
    /// Plays the text animations of animations.txt, shipped beside the core: a line "@id speed
    /// [mode]" starts an animation, each line after it is a frame, and "#" starts a comment.
    /// </summary>
    public static class Animator
    {
        public class Animation
        {
            public enum PlayModes { Normal, Reverse }

            public string ID { get; set; }
            public string[] Frames { get; set; } = new string[0];
            public int Speed { get; set; }
            public PlayModes? ForcePlayMode { get; set; }
        }

        private static List<Animation> animations;

        /// <summary>
        /// The list is loaded on first read and kept, so later edits to the file are not seen until
        /// the process restarts.
        /// </summary>
        public static List<Animation> Animations => animations ??= Load();

        /// <summary>
        /// Draws each frame in place for time x Speed ms; the animation's ForcePlayMode, when set,
        /// wins over mode.
        /// </summary>
        public static void PlayAnimation(string id, int time, Animation.PlayModes mode, bool debug)
        {
            Animation animation = Animations.Find(x => x.ID == id);
            if (animation == null)
            {
                Logger.Error($"Animation \"{id}\" does not exist.");
                return;
            }
            IEnumerable<string> frames = animation.Frames;
            // The animation's own mode wins: with ForcePlayMode Reverse, a Normal mode passed in
            // still plays backwards.
            if ((animation.ForcePlayMode ?? mode) == Animation.PlayModes.Reverse)
            {
                frames = Enumerable.Reverse(animation.Frames);
            }
            // Every frame is padded to the longest one, so after the carriage return a short frame
            // overwrites what a longer one left behind.
            int width = animation.Frames.Max(x => x.Length);
            Stopwatch stopwatch = Stopwatch.StartNew();
            foreach (string frame in frames)
            {
                System.Console.Write("\r" + frame.PadRight(width));
                // Each frame waits time times Speed: time 10 and Speed 5 wait 50 ms.
                Thread.Sleep(time * animation.Speed);
            }
            System.Console.WriteLine();
            if (debug)
            {
                Logger.Info($"{id}: {animation.Frames.Length} frames in {stopwatch.ElapsedMilliseconds} ms.");
            }
        }

        private static List<Animation> Load()
        {
            List<Animation> list = new List<Animation>();
            foreach (string line in File.ReadAllLines(Defines.RootFolder + "animations.txt"))
            {
                if (line.StartsWith("@"))
                {
                    // For "@spin 5 Reverse", head is spin, 5, Reverse; a third word must match a
                    // PlayModes name exactly.
                    string[] head = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    list.Add(new Animation
                    {
                        ID = head[0],
                        Speed = int.Parse(head[1]),
                        ForcePlayMode = head.Length > 2 ? Enum.Parse<Animation.PlayModes>(head[2]) : null
                    });
                }
                else if (line.Length > 0 && !line.StartsWith("#") && list.Count > 0)
                {
                    // The Count check drops lines that come before the first header; frames keep
                    // their file order.
                    list[list.Count - 1].Frames = list[list.Count - 1].Frames.Append(line).ToArray();
                }
            }
            return list;
        }
    }
}
