/*
 * Adds parity checks to Int32; IsOdd negates IsEven, so negative odd numbers, whose remainder is
 * -1, still count as odd.
 */
using System;

namespace Gardezo.UnifyShared.ViewModels
{
    public static class MathExtensions
    {
        public static Boolean IsEven(this Int32 number)
        {
            return number % 2 == 0;
        }

        public static Boolean IsOdd(this Int32 number)
        {
            return !number.IsEven();
        }
    }
}
