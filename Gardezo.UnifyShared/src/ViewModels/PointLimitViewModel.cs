using System;
using System.Collections.Generic;
using Gardezo.Platform.Plots;
using Gardezo.UnifyShared.Api;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// Limits as the API names them.
    /// </summary>
    public static class PointLimitViewModel
    {
        /// <summary>
        /// The limit's type under the API's names.
        /// </summary>
        public static Gardezo.UnifyApi.LimitType NonSpecializedLimitType(LimitViewModel limit)
        {
            return limit.Model.Type.ToUnifyApi();
        }

        /// <summary>
        /// The index of the first limit at or after start that matches (the limit view model and
        /// its definition are passed); the count of limits when none does.
        /// </summary>
        public static int FoundNextMatchingLimit(this IList<LimitViewModel> limits, int start, Func<LimitViewModel, Limit, bool> match)
        {
            for (int i = Math.Max(start, 0); i < limits.Count; i++)
            {
                if (match(limits[i], limits[i]?.Model))
                {
                    return i;
                }
            }
            return limits.Count;
        }
    }
}
