// Stand-in for DOTween (DG.Tweening): tweens and sequences that play from creation over the engine stand-in's
// scaled game time (EngineLoop.Frame advances them once a frame), land exactly on their end values, then run
// their callbacks and are killed. A tween whose target was destroyed is dropped, as DOTween's safe mode does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();
    /// <summary>
    /// Only these six eases exist here. DOTween also offers many more, such as the Sine, Cubic,
    /// Expo, Elastic and Bounce families.
    /// </summary>
    public enum Ease { Linear, OutQuad, InBack, OutBack, OutQuart, InOutQuart }
    public enum LoopType { Restart, Yoyo }
    /// <summary>
    /// DOTween's LogBehaviour also has Default and Verbose.
    /// </summary>
    public enum LogBehaviour { ErrorsOnly }
    public interface IDOTweenInit { }

    public class DOTween
    {
        internal static readonly List<Tween> active = new List<Tween>();   // top-level tweens and sequences

        /// <summary>
        /// Init ignores its arguments and always returns null in this stub. DOTween's Init sets up
        /// its engine, applies the recycling, safe-mode and logging options, and returns an object
        /// for chained settings such as SetCapacity.
        /// </summary>
        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null) => null;

        public static Sequence Sequence() => new Sequence();

        public static int TotalPlayingTweens() => active.Count(t => !t.killed && t.playing);

        // null, not an empty list, when no tween matches
        public static List<Tween> TweensById(object id, bool playingOnly = false)
        {
            var found = active.Where(t => !t.killed && (!playingOnly || t.playing) && Equals(t.id, id)).ToList();
            return found.Count == 0 ? null : found;
        }

        internal static void Step(float deltaTime)
        {
            foreach (var t in active.ToArray())
            {
                if (t.killed || !t.playing) continue;
                if (t.TargetLost) { t.killed = true; continue; }
                t.elapsed += deltaTime;
                bool done = t.elapsed >= t.FullDuration;
                t.Goto(done ? t.FullDuration : t.elapsed);
                if (done && !t.killed) { t.killed = true; Call(t.onComplete); }
            }
            active.RemoveAll(t => t.killed);
        }

        internal static void Clear() => active.Clear();

        internal static void Call(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        internal static float Evaluate(Ease ease, float p, float s)
        {
            switch (ease)
            {
                case Ease.Linear: return p;
                case Ease.InBack: return p * p * ((s + 1f) * p - s);
                case Ease.OutBack: p -= 1f; return p * p * ((s + 1f) * p + s) + 1f;
                case Ease.OutQuart: p -= 1f; return 1f - p * p * p * p;
                case Ease.InOutQuart: if (p < 0.5f) return 8f * p * p * p * p; p -= 1f; return 1f - 8f * p * p * p * p;
                default: return p * (2f - p);   // OutQuad, DOTween's default
            }
        }
    }

    public abstract class Tween
    {
        internal object id;
        internal double duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal float overshoot = 1.70158f;
        internal bool playing = true, killed, nested;
        internal double elapsed;
        internal TweenCallback onComplete;

        internal Tween() { DOTween.active.Add(this); }

        internal double FullDuration => loops < 0 ? double.PositiveInfinity : duration * loops;
        internal virtual bool TargetLost => false;
        internal abstract void Goto(double time);   // time on the tween's own timeline, 0..FullDuration
        internal abstract void RewindValues();
    }

    public abstract class Tweener : Tween
    {
        internal UnityEngine.Object target;
        internal bool started;

        internal override bool TargetLost => target == null;

        internal override void Goto(double time)
        {
            if (TargetLost) return;
            if (!started) { started = true; Capture(); }
            float p;
            if (loops >= 0 && time >= FullDuration) p = loopType == LoopType.Yoyo && loops % 2 == 0 ? 0f : 1f;
            else if (duration <= 0) p = 1f;
            else
            {
                long loop = (long)Math.Floor(time / duration);
                p = (float)((time - loop * duration) / duration);
                if (loopType == LoopType.Yoyo && loop % 2 == 1) p = 1f - p;
            }
            Apply(p);
        }

        internal override void RewindValues()
        {
            if (started && !TargetLost) Apply(0f);
        }

        internal virtual void Capture() { }
        internal abstract void Apply(float p);   // 0 = start value, 1 = end value, exactly
    }

    sealed class TweenerCore<T> : Tweener
    {
        readonly Func<T> get;
        readonly Action<T> set;
        readonly Func<T, T, float, T> lerp;
        readonly T end;
        T start;

        internal TweenerCore(UnityEngine.Object target, Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> lerp)
        {
            this.target = target; this.get = get; this.set = set; this.end = end; this.duration = duration; this.lerp = lerp;
        }

        internal override void Capture() => start = get();   // start values are read when the tween first plays
        internal override void Apply(float p) => set(p >= 1f ? end : p <= 0f ? start : lerp(start, end, DOTween.Evaluate(ease, p, overshoot)));
    }

    // Shakes share the start of a shake already running on the same transform, so overlapping shakes still
    // leave it where it began.
    sealed class ShakeTweener : Tweener
    {
        readonly Transform transform;
        readonly Vector3 start;
        readonly float strength;
        readonly int vibrato;
        readonly bool fadeOut;

        internal ShakeTweener(UnityEngine.Object target, Transform transform, float duration, float strength, int vibrato, bool fadeOut)
        {
            this.target = target; this.transform = transform; this.duration = duration;
            this.strength = strength; this.vibrato = vibrato; this.fadeOut = fadeOut;
            var running = DOTween.active.OfType<ShakeTweener>().FirstOrDefault(s => s != this && !s.killed && ReferenceEquals(s.transform, transform));
            start = running != null ? running.start : transform.position;
        }

        internal override void Apply(float p)
        {
            if (p <= 0f || p >= 1f) { transform.position = start; return; }
            float amplitude = strength * (fadeOut ? 1f - p : 1f);
            double angle = p * Math.Max(vibrato, 1) * Math.PI * 2;
            transform.position = new Vector3(start.x + (float)Math.Cos(angle) * amplitude, start.y + (float)Math.Sin(angle * 1.3) * amplitude, start.z);
        }
    }

    public sealed class Sequence : Tween
    {
        sealed class Item { internal double at; internal Tween tween; internal TweenCallback callback; }

        readonly List<Item> items = new List<Item>();
        double last = -1;

        internal Sequence() { ease = Ease.Linear; }

        internal void Add(double at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                if (tween.killed || tween.nested) return;
                tween.nested = true;
                DOTween.active.Remove(tween);
            }
            int i = items.Count;
            while (i > 0 && items[i - 1].at > at) i--;
            items.Insert(i, new Item { at = at, tween = tween, callback = callback });
            duration = Math.Max(duration, at + (tween?.FullDuration ?? 0));
        }

        internal override void Goto(double time)
        {
            bool atEnd = time >= duration;
            foreach (var item in items.ToArray())
            {
                if (killed) break;
                if (item.callback != null) { if (last < item.at && item.at <= time) DOTween.Call(item.callback); }
                else if (time >= item.at) item.tween.Goto(atEnd ? item.tween.FullDuration : Math.Min(time - item.at, item.tween.FullDuration));
            }
            last = time;
        }

        internal override void RewindValues()
        {
            for (int i = items.Count - 1; i >= 0; i--) items[i].tween?.RewindValues();
            last = -1;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || t.killed) return;
            if (complete && t.loops >= 0) { t.Goto(t.FullDuration); t.killed = true; DOTween.Call(t.onComplete); }
            t.killed = true;
            DOTween.active.Remove(t);
        }

        public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }

        public static T Play<T>(this T t) where T : Tween { if (!t.killed) t.playing = true; return t; }

        // back to the start values, paused
        public static void Rewind(this Tween t, bool includeDelay = true)
        {
            t.RewindValues();
            t.elapsed = 0;
            t.playing = false;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.duration, t, null); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.Add(s.duration, null, callback); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.duration += interval; return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t, null); return s; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween { t.ease = ease; t.overshoot = overshoot; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t; }
    }

    public static class ShortcutExtensions
    {
        /// <summary>
        /// The snapping argument is ignored in all the move shortcuts here. In DOTween, true rounds
        /// the tweened values to whole numbers.
        /// </summary>
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            new TweenerCore<Vector3>(target, () => target.position, v => target.position = v, endValue, duration, Lerp);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            new TweenerCore<Vector3>(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, Lerp);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            new TweenerCore<float>(target, () => target.localPosition.y,
                y => { var p = target.localPosition; p.y = y; target.localPosition = p; }, endValue, duration, Lerp);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration) =>
            new TweenerCore<Vector3>(target, () => target.localScale, v => target.localScale = v, endValue, duration, Lerp);

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            new TweenerCore<Vector2>(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration,
                (a, b, p) => new Vector2(a.x + (b.x - a.x) * p, a.y + (b.y - a.y) * p));

        public static Tweener DOColor(this Camera target, Color endValue, float duration) =>
            new TweenerCore<Color>(target, () => target.backgroundColor, c => target.backgroundColor = c, endValue, duration, Lerp);

        public static Tweener DOColor(this SpriteRenderer target, Color endValue, float duration) =>
            new TweenerCore<Color>(target, () => target.color, c => target.color = c, endValue, duration, Lerp);

        /// <summary>
        /// Randomness is ignored, so the camera follows a fixed path around its start. In DOTween
        /// the shake moves in random directions, and randomness (0 to 180) sets how far those
        /// directions vary.
        /// </summary>
        public static Tweener DOShakePosition(this Camera target, float duration, float strength = 3, int vibrato = 10, float randomness = 90, bool fadeOut = true) =>
            new ShakeTweener(target, target.transform, duration, strength, vibrato, fadeOut);

        // kills the top-level tweens playing on this target and gives their number
        public static int DOKill(this Component target, bool complete = false)
        {
            var tweens = DOTween.active.OfType<Tweener>().Where(t => !t.killed && t.target == target).ToList();
            foreach (var t in tweens) t.Kill(complete);
            return tweens.Count;
        }

        static float Lerp(float a, float b, float p) => a + (b - a) * p;
        static Vector3 Lerp(Vector3 a, Vector3 b, float p) => new Vector3(Lerp(a.x, b.x, p), Lerp(a.y, b.y, p), Lerp(a.z, b.z, p));
        static Color Lerp(Color a, Color b, float p) => new Color(Lerp(a.r, b.r, p), Lerp(a.g, b.g, p), Lerp(a.b, b.b, p), Lerp(a.a, b.a, p));
    }
}

namespace DG.Tweening.Plugins
{
    // The game imports this namespace but uses nothing from it.
    internal static class PluginsNamespace { }
}
