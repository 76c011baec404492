/*
 * Groups the calibrations that share one set of ports and exposes them to bindings as an
 * observable, sortable list. The constructor sorts the given port list in place by name and builds
 * the label from that order. Add and Remove swap in a new immutable list, raise CollectionChanged
 * and then a Status change. Status is recomputed from the current calibrations on each read.
 */
using GalaSoft.MvvmLight;
using Gardezo.CaaCommon;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Models.Calibration
{
    /// <summary>
    /// Calibrations for a set of one or more ports are represented in the UI as a CalCollection
    /// </summary>
    public class CalCollection : ObservableObject, IComparable, IEnumerable<Cal>, INotifyCollectionChanged
    {
        #region Members

        /// <summary>
        /// Replaced rather than mutated, so an enumerator handed out earlier keeps walking the list
        /// it started with.
        /// </summary>
        private ImmutableList<Cal> m_cals = ImmutableList.Create<Cal>();

        #endregion

        #region Constructors

        public CalCollection(List<PortModel> ports)
        {
            Ports = ports;
            // Order ports from lowest to highest
            ports.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));
            Label = string.Join(" / ", ports.Select(p => p.Name));
        }

        #endregion

        #region Properties

        public List<PortModel> Ports { get; private set; }

        public string Label { get; private set; }

        /// <summary>
        /// Any Invalid calibration wins; otherwise the highest status value is taken, with null
        /// statuses skipped and an empty collection giving null.
        /// </summary>
        public CalStatus? Status => m_cals.Any(c => c.Status == CalStatus.Invalid) ? CalStatus.Invalid : m_cals.Max(c => c.Status);

        #endregion

        #region Members
        
        public void UpdateStatus()
        {
            RaisePropertyChanged("Status");
        }

        /// <summary>
        /// Identifies each port's device one after another in port order, skipping ports that have
        /// no device.
        /// </summary>
        public async Task IdentifyAsync(ushort timeout_ms)
        {
            foreach (PortModel p in Ports)
            {
                DeviceModel device = p.Device;
                if (device != null)
                    await device.IdentifyAsync(p.Name, timeout_ms);
            }
        }

        public void Add(Cal cal)
        {
            m_cals = m_cals.Add(cal);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, cal));
            UpdateStatus();
        }

        public void Remove(Cal cal)
        {
            m_cals = m_cals.Remove(cal);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, cal));
            UpdateStatus();
        }

        public int Count => m_cals.Count;

        #endregion

        #region IEnumerable Implementation

        public IEnumerator<Cal> GetEnumerator()
        {
            return m_cals.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_cals.GetEnumerator();
        }

        #endregion

        #region IComparable Implementation

        /// <summary>
        /// Orders collections by label; obj must be another CalCollection, or the cast throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Label.CompareTo(((CalCollection)obj).Label);
        }
        #endregion

        #region INotifyCollectionChanged Implementation

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion
    }
}
