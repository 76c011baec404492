/*
 * Bundles a name, a Test and an int-keyed Results dictionary; the empty constructor leaves Test
 * and Results null until a caller sets them.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.BPIM.Production
{
    public class ProductionState
    {
        #region Constructors

        public ProductionState()
        {
        }

        #endregion

        #region Fields / Properties

        public String Name { get; set; }


        public Test Test { get; set; }

        public Dictionary<int, Result> Results { get; set; }

        #endregion
    }
}
