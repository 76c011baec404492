/*
 * Abstract base for a calibration bound to one or more ports; each instance gets a new Guid and
 * raises change notifications through ObservableObject.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Gardezo.NimbusCommon.Models;
using Gardezo.CaaCommon;
using Gardezo.UnifyShared.Capabilities;
using Gardezo.UnifyShared.Enums;

namespace Gardezo.UnifyShared.Models.Calibration
{
    public abstract class Cal : ObservableObject, IDisposable
    {
        public Cal(CalibrationType type, List<PortModel> ports)
        {
            Type = type;
            Ports = ports;
            // Sorts the caller's list in place by port name, and Ports keeps that same list; names
            // must be non-null when there are two or more ports.
            ports.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));
            Id = Guid.NewGuid();
        }

        public abstract void Dispose();
        public virtual string CalStatusString => "Calibration_CAL";
        public abstract CalStatus? Status { get; }
        public CalibrationType Type { get; private set; }
        public List<PortModel> Ports { get; private set; }
        public int ReferenceCount { get; set; }
        public Guid Id { get; private set; }
        public abstract DateTime? Date { get; }
        public abstract DateTime? DueDate { get; }
    }
}
