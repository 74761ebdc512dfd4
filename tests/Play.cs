/*
 * Runs the plug-in through a Session, recording every server damage in a shared static list. The
 * constructor turns on ThrowExceptions, seeds Unity's random, starts the session, clears earlier
 * hits and runs the given lines. Because Hits and the session are shared across all tests, test
 * parallelization is off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrolyExample;
using GameHost;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrolyMod.Tests
{
    // Plays input lines through the start's own interpreter: the plug-in as the chainloader starts it,
    // in a fresh stage, with every damage the game deals recorded.
    public class Play
    {
        /// <summary>
        /// Collects what the session prints, such as the "show" line RageTests searches.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();
        public readonly Session Session;
        public static readonly List<DamageReport> Hits = new List<DamageReport>();
        /// <summary>
        /// The static constructor subscribes once, so every Play adds to the same list.
        /// </summary>
        static Play() => GlobalEventManager.onServerDamageDealt += Hits.Add;

        public Play(params string[] lines)
        {
            Host.ThrowExceptions = true;
            UnityEngine.Random.InitState(1);
            Session = new Session(Output);
            Session.Start(AppContext.BaseDirectory);
            // Cleared after Start, so damage from earlier tests or startup never counts.
            Hits.Clear();
            Run(lines);
        }

        public Play Run(params string[] lines)
        {
            foreach (var line in lines) Session.Execute(line);
            return this;
        }

        public CharacterBody Broly => Session.Broly;
        public CharacterBody Enemy(int i) => Stage.Enemies[i];
        public CharacterBody[] Enemies => Stage.Enemies.ToArray();
        /// <summary>
        /// Lazy: it reads Hits at enumeration, so a later Clear changes the result.
        /// </summary>
        public IEnumerable<float> DamageTo(CharacterBody victim) => Hits.Where(h => h.victimBody == victim).Select(h => h.damageDealt);
        public T Get<T>() where T : Component => Broly.GetComponent<T>();
    }
}
