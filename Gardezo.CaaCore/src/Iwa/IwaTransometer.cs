using Gardezo.CaaCommon;
using Gardezo.Platform;
using System;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using Gardezo.CaaCore.Enums;


namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Implementation of the transmeter interface for the iWA.
    /// </summary>
    public class IwaTransometer : CaaTransometer
    {
        /// <summary>
        /// Construct a new instance of iWA CaaTransometer.
        /// </summary>
        /// <param name="iwa">Handle to the iWA</param>
        public IwaTransometer(Iwa iwa) : base(iwa)
        {
        }

        /// <summary>
        /// Not supported on iWA.
        /// </summary>
        /// <param name="cancellationToken">Toke that can be used by other objects or threads to receive notice of cancellation</param>
        /// <returns>Never returns</returns>
        /// <exception cref="NotSupportedException">Is always thrown</exception>
        public override IObservable<TransometerResult> Sweep(CancellationToken cancellationToken)
        {
            // Transometer sweeps throw synchronously instead of returning an observable that
            // errors.
            throw new NotSupportedException();
        }
    }
}
