/*
 * Describes one RxBand: its name, band numbers, frequency range and step in kHz, front ports, and
 * its PIMProducts, RTFProducts and RTFModels lists.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    public class RxBand
    {
        public string Name { get; set; }
        public IList<int> BandNumbers { get; set; }
        public Range FrequencyRange_kHz { get; set; }
        public double FrequencyStep_kHz { get; set; }
        public IList<FrontPort> Ports { get; set; }
        public IList<Product> PIMProducts { get; set; }
        public IList<Product> RTFProducts { get; set; }
        public IList<string> RTFModels { get; set; }     
    }
}
