using System;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>Reloj único del juego: la hora real en UTC más el desfase aprendido
    ///    preguntando al servidor. Todo lo que mire el tiempo pasa por aquí, y las
    ///    marcas guardadas en el perfil impiden que atrasar el reloj de la máquina
    ///    haga retroceder la hora del juego. Sin respuesta del servidor manda la
    ///    hora de la máquina.</summary>
    public static class GameClock
    {
        /// <summary>Con hora de servidor, lo más que una marca guardada puede ir por
        ///    delante de la hora real y seguir mandando: dos días.</summary>
        public const long MaxAheadTicks = 1728000000000L;

        /// <summary>Sin hora de servidor, una marca guardada que vaya más de esto
        ///    (30 días) por delante se da por rota y manda la hora de la máquina.</summary>
        public const long BrokenTicks = 25920000000000L;

        /// <summary>Desfase por debajo del cual no corregimos: cuestión de red, no de trampa.</summary>
        const long OffsetMinTicks = TimeSpan.TicksPerMinute * 2;
        static long offsetTicks;
        static bool trusted;
        static bool frozen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { offsetTicks = 0L; trusted = false; frozen = false; }

        /// <summary>La hora fiable del juego en UTC.</summary>
        public static DateTime UtcNow { get { return new DateTime(Ticks(), DateTimeKind.Utc); } }

        /// <summary>La hora local que el juego muestra, protegida con la marca local
        ///    guardada en el perfil.</summary>
        public static DateTime Now
        {
            get
            {
                long r = Ticks();
                DateTime u = new DateTime(r, DateTimeKind.Utc);
                DateTime l = u.ToLocalTime();
                long home = l.Ticks;
                PlayerProfile pr = GameManager.Instance != null ? GameManager.Instance.Profile : null;
                if (pr == null) return new DateTime(home, DateTimeKind.Local);
                long seen; long n = ResolveLocal(r, home, pr.localSeen, out seen);
                if (GameManager.Instance.Started && pr.localSeen != seen) pr.localSeen = seen;
                return new DateTime(n, DateTimeKind.Local);
            }
        }

        /// <summary>Se ha recibido hora del servidor.</summary>
        public static bool Trusted { get { return trusted; } }

        static long Ticks()
        {
            long r = DateTime.UtcNow.Ticks + offsetTicks;
            PlayerProfile pr = GameManager.Instance != null ? GameManager.Instance.Profile : null;
            if (pr == null) { frozen = false; return r; }
            long seen; long n = Resolve(r, pr.clockSeen, trusted, out seen);
            // Frozen means the time returned is more than five minutes past machine time plus
            // offset.
            frozen = n - r > FrozenTicks;
            // The mark is written back only once the game has started, so earlier reads leave the
            // profile as it was.
            if (GameManager.Instance.Started && pr.clockSeen != seen) pr.clockSeen = seen;
            return n;
        }

        /// <summary>Si la hora usada va más de esto por delante de la real, el reloj
        ///    se considera congelado en la marca guardada.</summary>
        const long FrozenTicks = TimeSpan.TicksPerMinute * 5;
        /// <summary>La hora de la máquina va por detrás de la última marca guardada y
        ///    el juego sigue contando desde esa marca.</summary>
        public static bool Frozen { get { Ticks(); return frozen; } }

        /// <summary>Hora usada: la real, salvo que una marca guardada vaya por delante.
        ///    Con hora de servidor la marca manda hasta <see cref="MaxAheadTicks"/>;
        ///    sin ella manda salvo que supere <see cref="BrokenTicks"/>.</summary>
        public static long Resolve(long realTicks, long seenTicks, bool trusted, out long newSeen)
        {
            // A mark of 0 means none is stored. A mark behind real time is simply replaced by real
            // time.
            if (seenTicks > 0L && realTicks < seenTicks)
            {
                long ahead = seenTicks - realTicks;
                // With server time, a mark three days ahead is capped to real time plus two days,
                // while one a day ahead is kept.
                if (trusted) { newSeen = ahead > MaxAheadTicks ? realTicks + MaxAheadTicks : seenTicks; return newSeen; }
                // Without server time, a mark 10 days ahead still rules, but one 40 days ahead is
                // dropped and real time is used.
                if (ahead > BrokenTicks) { newSeen = realTicks; return realTicks; }
                newSeen = seenTicks;
                return seenTicks;
            }
            newSeen = realTicks;
            return realTicks;
        }

        /// <summary>Lo más que la marca local guardada puede ir por delante de la hora
        ///    UTC para seguir mandando: cubre cualquier huso horario.</summary>
        public const long MaxZoneTicks = TimeSpan.TicksPerHour * 14;

        /// <summary>Hora local con guarda: si la máquina va por detrás de la marca local
        ///    guardada, y esa marca es creíble, manda la marca.</summary>
        public static long ResolveLocal(long utcTicks, long localTicks, long seenLocalTicks, out long newSeen)
        {
            // The 14-hour window compares a local mark with UTC ticks, which covers the widest
            // zone offset.
            if (seenLocalTicks > 0L && localTicks < seenLocalTicks && seenLocalTicks - utcTicks <= MaxZoneTicks)
            { newSeen = seenLocalTicks; return seenLocalTicks; }
            newSeen = localTicks;
            return localTicks;
        }

        /// <summary>Recibe la hora actual del servidor.</summary>
        public static void SetServerTime(DateTime serverUtc)
        {
            // Unspecified kinds are used as they are, as if already UTC.
            if (serverUtc.Kind == DateTimeKind.Local) serverUtc = serverUtc.ToUniversalTime();
            if (serverUtc.Year < 2025) return;                          // respuesta inútil
            long delta = serverUtc.Ticks - DateTime.UtcNow.Ticks;
            // 0 restituye la hora de la máquina.
            long applied = Math.Abs(delta) > OffsetMinTicks ? delta : 0L;
            // With a 9-minute offset already in place, a new 10-minute reading is within two
            // minutes, so the old offset stays.
            bool changed = Math.Abs(applied - offsetTicks) > OffsetMinTicks;
            if (changed || applied == 0L) offsetTicks = applied;
            // This is set on every accepted answer, even when the offset did not change.
            trusted = true;
            if (changed) Cooldowns.Resync();
        }
    }
}
