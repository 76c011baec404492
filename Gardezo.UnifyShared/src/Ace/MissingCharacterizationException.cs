using System;

namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// The calibration cloud holds no characterisation of this standard for this analyser model.
    /// </summary>
    public class MissingCharacterizationException : Exception
    {
        public MissingCharacterizationException(string standardSerialNumber, string standardModel, string instrumentModel)
            : base($"No characterisation of standard {standardModel} {standardSerialNumber} for {instrumentModel}.")
        {
            StandardSerialNumber = standardSerialNumber;
            StandardModel = standardModel;
            InstrumentModel = instrumentModel;
        }

        public string StandardSerialNumber { get; }

        public string StandardModel { get; }

        public string InstrumentModel { get; }
    }
}
