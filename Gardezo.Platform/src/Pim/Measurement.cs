/*
 * Identifies one measurement setup: a Product plus its transmit ports, receive port and rx switch.
 * The four-argument constructor uses one port for both transmitters.
 */
namespace Gardezo.Platform.Pim
{
    public class Measurement
    {
        public readonly Product Product;

        public readonly FrontPort Tx1Port;

        public readonly FrontPort Tx2Port;

        public readonly FrontPort RxPort;

        public readonly RxSwitch RxSwitch;

        public Measurement(Product product, FrontPort txPort, FrontPort rxPort, RxSwitch rxSwitch)
            : this(product, txPort, txPort, rxPort, rxSwitch)
        {
        }

        public Measurement(Product product, FrontPort tx1Port, FrontPort tx2Port, FrontPort rxPort, RxSwitch rxSwitch)
        {
            Product = product;
            Tx1Port = tx1Port;
            Tx2Port = tx2Port;
            RxPort = rxPort;
            RxSwitch = rxSwitch;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Measurement))
            {
                return false;
            }

            Measurement measurement = (Measurement)obj;

            // Product is compared by reference, and the ports and switch with their == operators,
            // so two setups with equal-looking but distinct Product objects are unequal.
            return (object)measurement.Product == (object)Product &&
                measurement.Tx1Port == this.Tx1Port &&
                measurement.Tx2Port == this.Tx2Port &&
                measurement.RxPort == this.RxPort &&
                measurement.RxSwitch == this.RxSwitch;
        }

        public override int GetHashCode()
        {
            // Hashes the concatenated text of Product.Name and each part, so Product must not be
            // null here; measurements equal under Equals share one Product and so one Name.
            return (Product.Name + Tx1Port.ToString() + Tx2Port.ToString() + RxPort.ToString() + RxSwitch.ToString()).GetHashCode();
        }

        public override string ToString()
        {
            return $"Measurement(Product:{Product}, Tx1Port:{Tx1Port}, Tx2Port:{Tx2Port} RxPort:{RxPort}, RxSwitch:{RxSwitch})";
        }
    }
}
