/*
 * Declares four named compatibility levels for binary sources, from Full down to Nill.
 */
namespace Gardezo.SpectralAnalysis.Processing.Functions
   {
   public enum BinarySourceCompatibility
      {
      Full ,
      SameRange ,
      PartialRange ,
      Nill ,
      }
   }
