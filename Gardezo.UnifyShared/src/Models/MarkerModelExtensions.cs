/*
 * Copies lists between MarkerModel and Marker and rebuilds reference links by ID. The first pass
 * creates new objects and records each source's reference ID by index. The second pass resolves
 * those IDs against the new list, so references point into the copies.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Plots;

namespace Gardezo.UnifyShared.Models
{
    /// <summary>
    /// Extensions for <see cref="MarkerModel"/>.
    /// </summary>
    public static class MarkerModelExtensions
    {
        /// <summary>
        /// Unwraps the specified models.
        /// </summary>
        /// <param name="markerModels">The marker models.</param>
        /// <returns></returns>
        public static List<Marker> Unwrap(this IList<MarkerModel> markerModels)
        {
            var markers = new List<Marker>();
            var refs = new List<string>();

            foreach(var m in markerModels)
            {
                refs.Add(m.Reference == null ? null : m.Reference.Id);
                // Copies the resolved X and Y, not the XValue and YValue targets.
                markers.Add(new Marker(m.Id) { Type = m.Type, IsVisible = m.IsVisible, X = m.X, Y = m.Y });
            }

            for (int i = 0; i < markers.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(refs[i]))
                {
                    // Find returns the first marker with that ID, or null if none matches.
                    markers[i].Reference = markers.Find(m => m.Id == refs[i]);
                }
            }

            return markers;
        }

        /// <summary>
        /// Wraps the specified markers.
        /// </summary>
        /// <param name="markers">The markers.</param>
        /// <returns></returns>
        public static List<MarkerModel> Wrap(this IList<Marker> markers)
        {
            var markerModels = new List<MarkerModel>();
            var refs = new List<string>();
            
            foreach(var m in markers)
            {
                refs.Add(m.Reference == null ? null : m.Reference.Id);
                // The copied Marker keeps the models apart from the input list.
                markerModels.Add(new MarkerModel(new Marker(m)));
            }

            for (int i = 0; i < markerModels.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(refs[i]))
                {
                    // Goes through the Reference setter, so the wrapped markers are linked too.
                    markerModels[i].Reference = markerModels.Find(m => m.Id == refs[i]);
                }
            }

            return markerModels;
        }
    }
}
