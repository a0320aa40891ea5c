/*
 * Registers console commands that play an animation through the console animator and list the
 * loaded animations, with play options taken from constants.
 */
using System.Linq;
using Megabot.Console;
using Humanlights.Extensions;
using Megabot.Data.Console;

using AnimatorComponent = Megabot.Console.Animator;

namespace Megabot.Launcher.Commands
{
    [Console.Factory]
    public class Animator : BaseLibrary
    {
        /// <summary>
        /// These three constants go unchanged into every PlayAnimation call; only PlayReverse
        /// overrides the mode.
        /// </summary>
        public const bool Debug = false;
        public const int Time = 10;
        public const Console.Animator.Animation.PlayModes PlayMode = Console.Animator.Animation.PlayModes.Normal;

        [Console.Command(Subname = "playanim", Help = "Plays an animation at high framerate.")]
        public static void Play()
            => AnimatorComponent.PlayAnimation(CommandLibrary.Text, Time, PlayMode, Debug);

        [Console.Command(Subname = "playrevanim", Help = "Shows a simulated animation at high framerate.")]
        public static void PlayReverse()
            => AnimatorComponent.PlayAnimation(CommandLibrary.Text, Time, Console.Animator.Animation.PlayModes.Reverse, Debug);

        /// <summary>
        /// Each animation becomes one line like "ID (N frames, S speed)", adding ", M mode only"
        /// when a forced play mode is set.
        /// </summary>
        [Console.Command(Subname = "animlist", Help = "Shows a simulated animation at high framerate.")]
        public static string List()
            => StringArrayEx.ToString(AnimatorComponent.Animations.Select(x => $"{x.ID} ({x.Frames.Length} frames, {x.Speed} speed{(x.ForcePlayMode.HasValue ? $", {x.ForcePlayMode.Value} mode only" : "")})").ToArray(), "\n", "\n");
    }
}
