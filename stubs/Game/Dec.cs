// Stand-in for the game's data library (Dec): the members the mod calls, holding plain state.
using System;
using System.Collections.Generic;

namespace Dec
{
    public abstract class Dec
    {
        public string DecName { get; set; }

        /// <summary>Runs once every dec has loaded; the reporter takes load errors.</summary>
        public virtual void PostLoad(Action<string> reporter) { }
    }

    /// <summary>Every loaded dec of one type.</summary>
    public static class Database<T> where T : Dec
    {
        public static readonly List<T> List = new List<T>();
    }
}

namespace Ascent.Maps
{
    public class DestinationDec : global::Dec.Dec
    {
        public string Label { get; set; }
        public string Description { get; set; }
        /// <summary>Travel distance in days.</summary>
        public float TravelDistance { get; set; }
    }
}
