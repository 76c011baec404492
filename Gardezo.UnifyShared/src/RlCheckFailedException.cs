/*
 * Exception that carries the identifier whose RL check failed, the failure source and the front
 * ports involved. It passes no message to the base Exception. The ports list is stored as given,
 * without a copy.
 */
using System;
using System.Collections.Generic;
using Gardezo.IpaCommon;
using Gardezo.Platform.Pim;

#pragma warning disable CS1591
namespace Gardezo.UnifyShared
{
    class RlCheckFailedException : Exception
    {
        public RlCheckFailedException(string identifier, RlFailureSource source, List<FrontPort> ports)
        {
            Identifier = identifier;
            Source = source;
            Ports = ports;
        }

        public string Identifier { get; }

        public RlFailureSource Source { get; }

        public List<FrontPort> Ports { get; }
    }
}
#pragma warning restore CS1591
