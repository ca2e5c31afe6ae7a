using System;

namespace telvitia
{
    /// <summary>
    /// Carries a medicine search request: the query text together with the chosen suggestion
    /// object.
    /// </summary>
    internal sealed class MedicineSearchRequestEventArgs : EventArgs
    {
        internal MedicineSearchRequestEventArgs(string query, object suggestion)
        {
            Query = query;
            Suggestion = suggestion;
        }

        /// <summary>The text that was searched for.</summary>
        internal string Query { get; }

        /// <summary>The selected suggestion.</summary>
        internal object Suggestion { get; }
    }
}
