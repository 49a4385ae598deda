// Stand-in for the soft motion card's SDK: a simulated card in memory, no device behind it.
// One card for the whole process; its 64 axes keep their state across close and open.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace SCmotion.SoftCard.Sdk
{
    /// <summary>The handle that SCM_OpenProjectConfig hands back.</summary>
    public class ScMotionCard
    {
        internal int ClientId;
    }

    public struct SCM_AXIS_STATUS
    {
        public bool powered;
        public bool faulted;
        public double actualPosition;
        public double actualVelocity;
    }

    public static class ScMotionApi
    {
        private const int ErrClientOpen = 1;
        private const int ErrNotOpen = 2;
        private const int ErrOwned = 3;
        private const int ErrNotOwner = 4;
        private const int ErrBadAxis = 5;
        private const int ErrNotPowered = 6;

        private class Axis
        {
            public bool Powered, Faulted;
            public double Position, Velocity;
            public double Since;
        }

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Axis[] axes = new Axis[64];
        private static readonly Dictionary<int, ScMotionCard> open = new Dictionary<int, ScMotionCard>();
        private static ScMotionCard owner;
        private static string openError = "";

        static ScMotionApi()
        {
            for (int i = 0; i < axes.Length; i++) axes[i] = new Axis();
        }

        /// <summary>There is no card to configure, so the file is not read.</summary>
        public static int SCM_OpenProjectConfig(string path, int clientId, ref ScMotionCard card)
        {
            if (open.ContainsKey(clientId))
            {
                openError = $"client {clientId} already has an open handle";
                return ErrClientOpen;
            }
            card = new ScMotionCard { ClientId = clientId };
            open[clientId] = card;
            return 0;
        }

        public static int SCM_GetOpenErrorText(StringBuilder text, int capacity)
        {
            text.Clear();
            text.Append(openError, 0, Math.Min(openError.Length, Math.Max(capacity - 1, 0)));
            return 0;
        }

        public static int SCM_RequestOwner(ScMotionCard card)
        {
            if (!IsOpen(card)) return ErrNotOpen;
            if (owner != null && owner != card) return ErrOwned;
            owner = card;
            return 0;
        }

        public static int SCM_ReleaseOwner(ScMotionCard card)
        {
            if (owner != card) return ErrNotOwner;
            owner = null;
            return 0;
        }

        public static int SCM_Close(ScMotionCard card)
        {
            if (!IsOpen(card)) return ErrNotOpen;
            if (owner == card) owner = null;
            open.Remove(card.ClientId);
            return 0;
        }

        public static int SCM_AxisPower(ScMotionCard card, int axis, int enable)
        {
            int ret = Find(card, axis, out Axis a);
            if (ret != 0) return ret;
            a.Powered = enable != 0;
            if (!a.Powered) a.Velocity = 0;
            return 0;
        }

        public static int SCM_AxisReset(ScMotionCard card, int axis)
        {
            int ret = Find(card, axis, out Axis a);
            if (ret != 0) return ret;
            a.Faulted = false;
            return 0;
        }

        public static int SCM_AxisStop(ScMotionCard card, int axis) => SCM_AxisJog(card, axis, 0, 0, 0, 0);

        /// <summary>
        /// Moves the axis at speed units a second, the way the sign of direction says, until a jog
        /// with direction 0 or a stop. The last two arguments are not used by the simulated card.
        /// </summary>
        public static int SCM_AxisJog(ScMotionCard card, int axis, int direction, double speed, double acc, double dec)
        {
            int ret = Find(card, axis, out Axis a);
            if (ret != 0) return ret;
            if (direction != 0 && !a.Powered)
            {
                a.Faulted = true;
                return ErrNotPowered;
            }
            a.Velocity = Math.Sign(direction) * speed;
            return 0;
        }

        public static int SCM_AxisGetStatus(ScMotionCard card, int axis, ref SCM_AXIS_STATUS status)
        {
            int ret = Find(card, axis, out Axis a);
            if (ret != 0) return ret;
            status.powered = a.Powered;
            status.faulted = a.Faulted;
            status.actualPosition = a.Position;
            status.actualVelocity = a.Velocity;
            return 0;
        }

        private static bool IsOpen(ScMotionCard card) =>
            card != null && open.TryGetValue(card.ClientId, out ScMotionCard held) && held == card;

        /// <summary>
        /// Finds the axis for an open handle and brings its position up to now, so that every
        /// command and status read starts from where the axis really is.
        /// </summary>
        private static int Find(ScMotionCard card, int axis, out Axis a)
        {
            a = null;
            if (!IsOpen(card)) return ErrNotOpen;
            if (axis < 0 || axis >= axes.Length) return ErrBadAxis;
            a = axes[axis];
            double now = clock.Elapsed.TotalSeconds;
            a.Position += a.Velocity * (now - a.Since);
            a.Since = now;
            return 0;
        }
    }
}
