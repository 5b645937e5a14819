using System.Collections.Generic;

namespace RFC
{
    /// <summary>Hands out names that are unique among those it has taken.</summary>
    public class NameUtility
    {
        private readonly HashSet<string> _Taken = new HashSet<string>();

        /// <summary>name itself if free, else name with the first free number; takes nothing.</summary>
        public string TryGetUniqueName(string name)
        {
            if (!_Taken.Contains(name))
                return name;
            int i = 1;
            while (_Taken.Contains(name + " " + i))
                ++i;
            return name + " " + i;
        }

        /// <summary>Takes candidate if free, else a new numbered name made from name; returns what it took.</summary>
        public string AddOrMakeUniqueName(string name, string candidate)
        {
            var taken = _Taken.Contains(candidate) ? TryGetUniqueName(name) : candidate;
            _Taken.Add(taken);
            return taken;
        }
    }
}
