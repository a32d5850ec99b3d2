/*
 * Contract for an NFC reader backend: list readers, start and stop monitoring a set of devices,
 * and write a Tag. Results are reported through four events, each with its own delegate type but
 * the same (sender, NfcApiEventArgs) shape, pairing an NfcDevice with a Tag. It extends
 * IDisposable, so an implementation can release reader resources on Dispose.
 */
using System;
using System.Collections.Generic;
using SelviTor.Model;

namespace SelviTor
{
    public interface INfcApi : IDisposable
    {
        List<NfcDevice> GetReaders(bool nanoOnline = false);
        bool StartMonitoring(List<NfcDevice> devices);
        bool StopMonitoring();
        bool StopMonitoring(List<NfcDevice> devices);
        /// <summary>
        /// With the defaults, a call writes the payload and may override existing content, but does
        /// not lock the tag, write CC or configuration, or authenticate unless the caller sets
        /// those flags.
        /// </summary>
        bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false, 
            bool overrideTag = true, bool writePayload = true, 
            bool writeCC = false, bool writeConfiguration = false, bool authWrite = false);
        
        public delegate void OnErrorWhileTagReadingHandler(object sender, NfcApiEventArgs e);
        
        public delegate void OnErrorWhileTagWritingHandler(object sender, NfcApiEventArgs e);
        
        event OnTagReadHandler OnTagRead;
        
        public delegate void OnTagReadHandler(object sender, NfcApiEventArgs e);
        
        event OnTagRemovedHandler OnTagRemoved;
        
        public delegate void OnTagRemovedHandler(object sender, NfcApiEventArgs e);

        event OnErrorWhileTagReadingHandler OnErrorWhileTagReading;
        event OnErrorWhileTagWritingHandler OnErrorWhileTagWriting;
        /// <summary>
        /// Immutable event payload: device and tag are set once in the constructor and only exposed
        /// through read-only properties.
        /// </summary>
        public class NfcApiEventArgs : EventArgs
        {
            private readonly NfcDevice _device;
            private readonly Tag _tag;

            public NfcApiEventArgs(NfcDevice device, Tag tag)
            {
                _device = device;
                _tag = tag;
            }

            public NfcDevice Device => _device;

            public Tag Tag => _tag;
        }
    }
}
