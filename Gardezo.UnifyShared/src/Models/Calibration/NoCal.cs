/*
 * Represents a trace with no calibration: it has no ports, always reports Invalid status, has no
 * date or due date, and its Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Represents a trace the cannot be calibrated
    /// </summary>
    class NoCal : Cal
    {
        #region Constructors
        public NoCal() : base(CalibrationType.None, new List<PortModel>()) { }
        #endregion

        #region Methods
        public override void Dispose() { }
        #endregion

        #region Properties
        public override CalStatus? Status => CalStatus.Invalid;
        public override DateTime? Date => null;
        public override DateTime? DueDate => null;
        #endregion
    }
}
