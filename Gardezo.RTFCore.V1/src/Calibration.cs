using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mirotix.Platform;
using Mirotix.Platform.Collections;
using System.IO;
using Ionic.BZip2;
using System.Resources;

namespace Gardezo.RTFCore
{
    /// <summary>
    /// Represents a full RTF calibration. Scalar components are represented by component classes within this class
    /// </summary>
    public class Calibration : IEquatable<Calibration>
    {
        /// <summary>
        /// Indicates whether a Calibration is being loaded from or saved to the RTF
        /// </summary>
        public enum TransferMode { Load, Store }
        public delegate void TransferCompleteEventHandler(object sender, TransferMode mode, Exception exception);
        public delegate void VerifyCompleteEventHandler(object sender, bool result, Exception exception);
        // Define RTF Binary Calibration File Format Constants
        const ushort START_FREQ = 1710;
        const ushort STOP_FREQ = 2170;
        const ushort STEP_FREQ = 10;
        const uint FILE_ID = 0x18FA5F21;
        /// <summary>
        /// Latest version of the .RCF calibration file format
        /// </summary>
        public const uint LATEST_VERSION = 2;
        /// <summary>
        /// Calibration of the primary receiver
        /// </summary>
        public PriRxData PriRx;
        /// <summary>
        /// Calibration of the reference receiver
        /// </summary>
        public RefRxData RefRx;
        /// <summary>
        /// Calibration of the phase detector
        /// </summary>
        public PhaseDetectorData PhaseDet;
        /// <summary>
        /// Calibration of the reflectometer
        /// </summary>
        public ReflectometerData Reflectometer;
        /// <summary>
        /// Calibration of the rtfcal controller (open,short,load )
        /// </summary>
        public CalStandardsData CalStandards;
        /// <summary>
        /// Phase Offset
        /// </summary>
        public PhaseOffsetData PhaseOffset;
        /// <summary>
        /// Folder path where Gardezo desktop software caches calibration data
        /// </summary>
        public string AppDataPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gardezo"), "RTFCalibrations");
        private RTF m_rtf;
        private DateTime m_calDate;
        private DateTime m_dueDate;
        private double m_LORefOscCorrection_ppm;
        private double m_RLRefOscCorrection_ppm;
        /// <summary>
        /// Recommended recalibration date
        /// </summary>
        public System.DateTime DueDate
        {
            get { return m_dueDate; }
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                m_dueDate = value.ToUniversalTime();
            }
        }
        /// <summary>
        /// Date this calibration was executed
        /// </summary>
        public System.DateTime CalDate
        {
            get { return m_calDate; }
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                    throw new ArgumentException("DateTime kind must be specified.", "value");
                m_calDate = value.ToUniversalTime();
            }
        }
        /// <summary>
        /// Internal reference oscillator correction in the LO synthesizer (parts per million)
        /// </summary>
        public double LORefOscCorrection_ppm
        {
            get { return m_LORefOscCorrection_ppm; }
            set { m_LORefOscCorrection_ppm = value; }
        }
        /// <summary>
        /// Internal reference oscillator correction in the RL synthesizer (parts per million)
        /// </summary>
        public double RLRefOscCorrection_ppm
        {
            get { return m_RLRefOscCorrection_ppm; }
            set { m_RLRefOscCorrection_ppm = value; }
        }
        private double? m_filterOffset_Khz = Double.NegativeInfinity;
        /// <summary>
        /// IF Filter Offset (Khz)
        /// </summary>
        public double? FilterOffset_Khz
        {
            get { return m_filterOffset_Khz; }
            set { m_filterOffset_Khz = value; }
        }

        /// <summary>
        /// Raised when an asynchronous Load or Store of the calibration is completed
        /// </summary>
        public event TransferCompleteEventHandler TransferComplete;
        /// <summary>
        /// Raised when an asynchronous Verify of the calibration is completed
        /// </summary>
        public event VerifyCompleteEventHandler VerifyComplete;
        /// <summary>
        /// Version of this Calibration object
        /// </summary>
        public uint Version = LATEST_VERSION;
        /// <summary>
        /// Construct a new, empty calibration, complete with correctly initialized nested Calibration data members
        /// </summary>
        private Calibration()
        {
            PriRx = new PriRxData();
            RefRx = new RefRxData();
            PhaseDet = new PhaseDetectorData();
            Reflectometer = new ReflectometerData();
            CalStandards = new CalStandardsData();
            PhaseOffset = new PhaseOffsetData();
            m_calDate = DateTime.UtcNow;
            m_dueDate = m_calDate.AddYears(1);
            m_LORefOscCorrection_ppm = 0;
            m_RLRefOscCorrection_ppm = 0;
            m_filterOffset_Khz = 0;
        }
        /// <summary>
        /// Construct a new calibration associated with the given RTF
        /// </summary>
        /// <param name="rtf"></param>
        public Calibration(RTF rtf)
            : this()
        {
            m_rtf = rtf;
        }
        /// <summary>
        /// Store and activate this calibration. Notification of completion is done via the TransferComplete event
        /// </summary>
        public void Store()
        {
            // Checked before queuing so the caller gets this error at once rather than through
            // TransferComplete.
            if (!m_rtf.IsOpened)
                throw new InvalidOperationException("RTF must be opened to save calibration.");
            System.Threading.ThreadPool.QueueUserWorkItem(
                delegate(object notUsed)
                {
                    Exception exception = null;
                    try
                    {
                        // Always writes the local copy first, named after the device serial
                        // number, then hands that file to the device. A failure in either step
                        // ends up in the exception passed to TransferComplete.
                        m_rtf.WriteCalFile(Save(AppDataPath + Path.DirectorySeparatorChar + m_rtf.SerialNumber + ".rcf"));
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    // Raised on a thread-pool thread, not the caller's thread. exception is null
                    // on success, and the event is raised whether or not the transfer failed.
                    if (TransferComplete != null)
                        TransferComplete(this, TransferMode.Store, exception);
                }
            );
        }
        /// <summary>
        /// Save this calibration to a local file
        /// </summary>
        /// <param name="fileName">Full path of file, including extension</param>
        /// <returns>A FileInfo object representing the file</returns>
        public FileInfo Save(string fileName)
        {
            // Guards only null or empty. Any other bad path fails in FileInfo or Create.
            if (String.IsNullOrEmpty(fileName))
                throw new ArgumentException("Filename must not be null or empty", "fileName");
            FileInfo file = new FileInfo(fileName);
            // Create truncates an existing file, so a failed save leaves a partial file behind.
            // The finally block closes the stream even when a write throws.
            BZip2OutputStream s = new BZip2OutputStream(file.Create());
            try
            {
                List<byte> array = new List<byte>();
                // Write the file ID flag
                array.AddRange(Serializer.Serialize(FILE_ID));
                // Write the file format version
                array.AddRange(Serializer.Serialize(Version));
                // The header is the file ID followed by the format version. It has no length
                // prefix, and Open reads these two values back as bare 32-bit numbers.
                s.Write(array.ToArray(), 0, array.Count);
                // Clear Data
                array.Clear();
                // Write the dates in Binary format (64-bits)
                array.AddRange(Serializer.Serialize(DueDate.ToBinary()));
                // Each date is written as a 64-bit ToBinary value. Both setters keep them in UTC.
                array.AddRange(Serializer.Serialize(CalDate.ToBinary()));
                // Insert the data size. Using a 32-bit number limits a calibration file to 4G, which is well over the limit...
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write serialized object
                array.AddRange(Serializer.Serialize(PriRx));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(RefRx));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(PhaseDet));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(Reflectometer));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(CalStandards));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(PhaseOffset));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(LORefOscCorrection_ppm));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(RLRefOscCorrection_ppm));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
                // Write the serialized object
                array.AddRange(Serializer.Serialize(FilterOffset_Khz));
                // Insert the data size.
                array.InsertRange(0, Serializer.Serialize((UInt32)array.Count));
                // Write the Total Frequency and Data fields
                s.Write(array.ToArray(), 0, array.Count);

                // Clear Data
                array.Clear();
            }
            finally
            {
                // Done
                s.Close();
            }
            // Every section after the header is a 32-bit byte count followed by that many bytes.
            // The order is: dates, PriRx, RefRx, PhaseDet, Reflectometer, CalStandards,
            // PhaseOffset, LO ppm, RL ppm, filter offset. Open reads the sections back in exactly
            // this order, so any new section must be appended in both places.
            return file;
        }
        /// <summary>
        /// Load the calibration from the RTF and activate it. Notification of completion is done via the TransferComplete event
        /// </summary>
        public void Load()
        {
            if (!m_rtf.IsOpened)
                throw new InvalidOperationException("RTF must be opened to load calibration.");
            System.Threading.ThreadPool.QueueUserWorkItem(
                delegate(object notUsed)
                {
                    Exception exception = null;
                    try
                    {
                        string filename = AppDataPath + Path.DirectorySeparatorChar + m_rtf.SerialNumber + ".rcf";
                        System.Console.WriteLine("[RTFCore.Calibration] - Load() - filename: {0}", filename);
                        // Open replaces the fields of this object in place, and runs on the worker
                        // thread.
                        this.Open(m_rtf.ReadCalFile(filename));
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    // Raised on a thread-pool thread with TransferMode.Load. exception is null
                    // when the read and parse both succeeded.
                    if (TransferComplete != null)
                        TransferComplete(this, TransferMode.Load, exception);
                }
            );
        }
        /// <summary>
        /// Load the calibration from a local .RCF file
        /// </summary>
        /// <param name="file">A FileInfo object related to an existing .RCF file to open</param>
        public void Open(FileInfo file)
        {
            // The stream is opened on the existing file with FileMode.Open, so a missing file
            // throws here before any field is changed.
            if (file == null)
                throw new ArgumentException("File must not be null", "file");
            uint Size;
            int Index;
            byte[] Data;
            BZip2InputStream s = new BZip2InputStream(file.Open(FileMode.Open));
            try
            {
                // Deserialize file ID tag
                if (ReadUInt32(s) != FILE_ID)
                    throw new System.IO.FileLoadException("Incorrect file type.");
                // Deserialize version
                Version = ReadUInt32(s);
                // Files newer than this code are rejected. Older versions are read with the
                // per-version rules below.
                if (Version > LATEST_VERSION)
                    throw new System.IO.FileLoadException("Unsupported file version.");
                // Index is reset before each section because each section is deserialized from its
                // own byte array, starting at 0.
                Index = 0;
                // Read the dates
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                // A section with a count of zero leaves the current value untouched, so an empty
                // section keeps the default.
                if (Index < Size)
                {
                    DateTime dt = Serializer.Deserialize<DateTime>(Data, ref Index);
                    // The setters throw on Unspecified, so a date stored without a kind is taken
                    // as UTC rather than rejected.
                    if (dt.Kind == DateTimeKind.Unspecified)
                        dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    DueDate = dt;
                }
                // Both dates share one section. The second is read only if bytes remain after the
                // first.
                if (Index < Size)
                {
                    DateTime dt = Serializer.Deserialize<DateTime>(Data, ref Index);
                    if (dt.Kind == DateTimeKind.Unspecified)
                        dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    CalDate = dt;
                }
                Index = 0;
                // Read the serialized object
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                // Each component is replaced only when its section has data. Otherwise the object
                // from the constructor or an earlier load stays in place.
                if (Index < Size)
                    PriRx = Serializer.Deserialize<PriRxData>(Data, ref Index);
                Index = 0;
                // Read the serialized object
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    RefRx = Serializer.Deserialize<RefRxData>(Data, ref Index);
                Index = 0;
                // Read the serialized object
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    PhaseDet = Serializer.Deserialize<PhaseDetectorData>(Data, ref Index);
                Index = 0;
                // Read the serialized object
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    Reflectometer = Serializer.Deserialize<ReflectometerData>(Data, ref Index);

                Index = 0;
                // Read the serialized object
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                {
                    CalStandards = Serializer.Deserialize<CalStandardsData>(Data, ref Index);
                }
                // Version 1 files have no PhaseOffset section. Reading one here would consume the
                // next section's length as if it were PhaseOffset.
                if (1 != Version)
                {
                    Index = 0;
                    // Read the serialized object
                    Size = ReadUInt32(s);
                    Data = ReadSection(s, Size);
                    if (Index < Size)
                        PhaseOffset = Serializer.Deserialize<PhaseOffsetData>(Data, ref Index);
                }

                #region Unknown TLV
                // Unknown TLV can will be cleared-out in the subsequent write (or) any
                // write to the BZip2OutputStream by any adapter here-after
                LORefOscCorrection_ppm = 0;
                // Both corrections are reset before reading, so a file whose section is empty
                // yields 0 rather than the previous value.
                RLRefOscCorrection_ppm = 0;
                Index = 0;
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    LORefOscCorrection_ppm = Serializer.Deserialize<double>(Data, ref Index);
                Index = 0;
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    RLRefOscCorrection_ppm = Serializer.Deserialize<double>(Data, ref Index);
                #endregion Unknown TLV
                // Like the ppm corrections, this defaults to 0 when the section carries no data.
                FilterOffset_Khz = 0;
                Index = 0;
                Size = ReadUInt32(s);
                Data = ReadSection(s, Size);
                if (Index < Size)
                    FilterOffset_Khz = Serializer.Deserialize<double>(Data, ref Index);
                // Latest version, so next file write will rewrite this object file
                Version = LATEST_VERSION;
            }
            finally
            {
                // Done
                s.Close();
            }
        }
        /// <summary>
        /// Load the RTF calibration file and verify that it matches this calibration object
        /// </summary>
        public void Verify()
        {
            // Checked before queuing, so this error is thrown to the caller directly.
            if (!m_rtf.IsOpened)
                throw new InvalidOperationException("RTF must be opened to verify calibration.");
            System.Threading.ThreadPool.QueueUserWorkItem(
                delegate(object notUsed)
                {
                    Exception exception = null;
                    bool result = false;
                    try
                    {
                        // Reads the device's file into a fixed tmp.rcf, which is distinct from the
                        // serial-numbered cache that Store and Load use.
                        FileInfo file = m_rtf.ReadCalFile(AppDataPath + Path.DirectorySeparatorChar + "tmp.rcf");
                        // Uses the private constructor, so no RTF is attached. That is enough for
                        // Open and Equals.
                        Calibration other = new Calibration();
                        other.Open(file);
                        result = this.Equals(other);
                        // Deleted only after a successful compare. If Open throws, the temporary
                        // file stays on disk.
                        file.Delete();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    // Raised on a thread-pool thread. result stays false whenever an exception
                    // occurred.
                    if (VerifyComplete != null)
                        VerifyComplete(this, result, exception);
                }
            );
        }
        /// <summary>
        /// Returns exactly size bytes, or throws FileLoadException if the stream ends first. A size
        /// of 0 gives an empty array.
        /// </summary>
        private static byte[] ReadSection(Stream s, uint size)
        {
            // Read the section incrementally so memory grows only with the data actually present
            MemoryStream buffer = new MemoryStream();
            byte[] chunk = new byte[4096];
            // Held as a long so the whole uint range of size counts down without overflow.
            long remaining = size;
            while (remaining > 0)
            {
                // Stream.Read may return fewer bytes than asked, and a decompressing stream often
                // does, so the loop continues until the full count is read.
                int read = s.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
                if (read <= 0)
                    throw new System.IO.FileLoadException("Unexpected end of file.");
                buffer.Write(chunk, 0, read);
                remaining -= read;
            }
            return buffer.ToArray();
        }
        private uint ReadUInt32(Stream s)
        {
            // Read the size of the following object
            byte[] bytes = new byte[4];
            int index = 0;
            // The count returned by Read is not checked, so a short read leaves zero bytes in the
            // tail of the buffer.
            s.Read(bytes, 0, 4);
            return Serializer.Deserialize<UInt32>(bytes, ref index);
        }
        /// <summary>
        /// Dump each component calibration into a text file
        /// </summary>
        /// <param name="filename"></param>
        public void Dump(string filename)
        {
            // FileMode.Create overwrites an existing dump. Sections are written in a fixed order,
            // which differs from the binary file order because PhaseOffset comes before
            // Reflectometer.
            StreamWriter s = new StreamWriter(new FileStream(filename, FileMode.Create));
            // Each section header begins with a "\n" embedded in its string, while WriteLine
            // itself uses CRLF.
            s.NewLine = "\r\n";
            PriRx.Dump(s);
            RefRx.Dump(s);
            PhaseDet.Dump(s);
            PhaseOffset.Dump(s);
            Reflectometer.Dump(s);
            CalStandards.Dump(s);
            s.WriteLine("LO Synth Reference Oscillator PPM Correction");
            s.WriteLine(m_LORefOscCorrection_ppm.ToString());
            s.WriteLine("RL Synth Reference Oscillator PPM Correction");
            s.WriteLine(m_RLRefOscCorrection_ppm.ToString());
            s.WriteLine("IF Filter Offset");
            // A nullable double prints as an empty string when it is null.
            s.WriteLine(m_filterOffset_Khz.ToString());
            s.Close();
        }
        /// <summary>
        /// Calibrates a measurement power value using the provided calibration power values and raw values collection
        /// </summary>
        /// <param name="freq_MHz">Frequency at which calibration data applies</param>
        /// <param name="raw">Raw ADC value to convert into calibrated power</param>
        /// <param name="powers">The power values at which the raw points were taken</param>
        /// <param name="data">The collection of raw calibration points</param>
        /// <returns>The calibrated power</returns>
        private static double? GetCalibratedPower(double freq_MHz, double raw, double[] powers, SerializableSortedDictionary<double, double[]> data)
        {
            // Generate a list of measured points
            List<double> fIndex = new List<double>(data.Keys);
            if (fIndex.Count == 0)
                return null;
            // A single calibrated frequency is used only for an exact match. There is no
            // extrapolation from one point.
            if (fIndex.Count == 1 && fIndex[0] != freq_MHz)
                return null;
            // Linearly interpolate radian frequency
            if (fIndex.Count == 1)
            {
                // If we've only got one calibrated value, use it
                return LinearInterpolate(raw, data[freq_MHz], powers);
            }
            else
            {
                // Interpolate the result
                int stop;
                // The search stops at the last index, so frequencies above the top entry use the
                // final segment and extrapolate linearly. Frequencies below the first entry use
                // the first segment. Example with keys 1710, 1720, 1730 and a frequency of 1725:
                // the loop breaks at stop 2, giving the 1720–1730 segment.
                for (stop = 1; stop < fIndex.Count - 1; stop++)
                {
                    if (fIndex[stop] > freq_MHz)
                        break;
                }
                int start = stop - 1;
                double startF = fIndex[start];
                double stopF = fIndex[stop];
                // The raw value is first converted to a power at each bracketing frequency using
                // that frequency's raw-to-power table. Those two powers are then interpolated in
                // frequency.
                double? startV = LinearInterpolate(raw, data[startF], powers);
                double? stopV = LinearInterpolate(raw, data[stopF], powers);
                if (!startV.HasValue || !stopV.HasValue)
                    return null;
                else
                    return startV +
                        ((stopV - startV) / (stopF - startF)) * (freq_MHz - startF);
            }
        }
        /// <summary>
        /// Linearly interpolate a Y-value from an X input based on input/output table
        /// </summary>
        /// <param name="raw">The input value</param>
        /// <param name="inVals">The input value collection from the table</param>
        /// <param name="outVals">The resultant value collection from the table</param>
        /// <returns>The linearly interpolated result corresponding to the provided input value and input/output tables</returns>
        private static double? LinearInterpolate(double raw, double[] inVals, double[] outVals)
        {
            // Get the index of the first set of points to use
            int start, stop;
            if (outVals.Length != inVals.Length ||
                inVals.Length == 0)
                return null;
            if (inVals.Length == 1)
            {
                if (inVals[0] != raw)
                    return null;
                else
                    return outVals[0];
            }
            else if (raw <= inVals[0])
            {
                // Extrapolate off the first two
                start = 0;
                // Below the table, the line runs from the first point to the fifth (or to the
                // last, if there are fewer). For 6 points, start is 0 and stop is 4.
                stop = Math.Min(inVals.Length - 1, 4);
            }
            else if (raw >= inVals[inVals.Length - 1])
            {
                // Extrapolate off the last two
                start = Math.Max(0, inVals.Length - 5);
                stop = inVals.Length - 1;
            }
            else
            {
                // Finds the first entry greater than raw. Because raw lies strictly inside the
                // range here, stop always ends up between 1 and Length-1.
                for (stop = 1; stop < inVals.Length; stop++)
                {
                    if (raw < inVals[stop])
                        break;
                }
                start = stop - 1;
            }
            // Interpolate that crap
            double inMinus = inVals[stop] - inVals[start];
            // A repeated input value would divide by zero, so the output at stop is returned
            // instead.
            if (inMinus == 0)
                return outVals[stop];
            double outMinus = outVals[stop] - outVals[start];
            // Example: inVals 100 and 200 with outVals -20 and -10 and a raw of 150 give -20 +
            // (10/100)*50 = -15.
            return outVals[start] +
                (outMinus / inMinus) * (raw - inVals[start]);
        }

        #region IEquatable<Calibration> Members
        /// <summary>
        /// Compares this calibration with another to see if they're identical
        /// </summary>
        /// <param name="other">The calibration object to compare to this one</param>
        /// <returns>True if this calibration is numerically identical to the other</returns>
        public bool Equals(Calibration other)
        {
            // Make this paranoid. Reply True only if all of our data points match exactly
            return (
                this.PriRx.Equals(other.PriRx) &&
                this.RefRx.Equals(other.RefRx) &&
                this.PhaseDet.Equals(other.PhaseDet) &&
                this.Reflectometer.Equals(other.Reflectometer) &&
                this.CalStandards.Equals(other.CalStandards) &&
                this.PhaseOffset.Equals(other.PhaseOffset) &&
                this.LORefOscCorrection_ppm == other.LORefOscCorrection_ppm &&
                this.RLRefOscCorrection_ppm == other.RLRefOscCorrection_ppm &&
                this.FilterOffset_Khz == other.FilterOffset_Khz
                );
        }
        #endregion

        #region PriRxData
        /// <summary>
        /// Response of the primary receiver as measured and adjusted by RTF calibration
        /// Assumes uniform temperature response regardless of the individual device's absolute temperature.
        /// </summary>
        public class PriRxData : Serializer.ISerializable, IEquatable<PriRxData>
        {
            // Indexed by RTF mode, contains Frequency and Calibrated Power indexed data
            SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, double[]>> m_data = new SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, double[]>>();
            // Indexed by rtf mode, contains a sorted list of powers for each mode. This is used primarily to add calibrated points in the
            // proper order to the calibration
            SerializableSortedDictionary<RTFMode, SerializableList<double>> m_powers = new SerializableSortedDictionary<RTFMode, SerializableList<double>>();
            /// <summary>
            /// List of modes at which this calibration applies
            /// </summary>
            public ReadOnlyCollection<RTFMode> Modes { get { return new ReadOnlyCollection<RTFMode>(new List<RTFMode>(m_powers.Keys)); } }
            /// <summary>
            /// Used during calibration to differentiate the collections of points taken at each requisite power
            /// </summary>
            /// <param name="mode">The mode at which to set the power points</param>
            /// <param name="powers">The set of powers to use for calibration</param>
            public void SetPowers(RTFMode mode, ICollection<double> powers)
            {
                // This default is overwritten on the next line, so the entry always ends up
                // holding a fresh sorted copy of powers.
                if (!m_powers.ContainsKey(mode) || m_powers[mode] == null)
                    m_powers[mode] = new SerializableList<double>();
                m_powers[mode] = new SerializableList<double>(powers);
                m_powers[mode].Sort();
                // Existing raw arrays are indexed by the old power order. They are cleared so that
                // no raw value is paired with the wrong power.
                if (m_data.ContainsKey(mode) && m_data[mode] != null)
                    m_data[mode].Clear();
            }

            /// <summary>
            /// Throws for an unknown mode instead of returning an empty list.
            /// </summary>
            public ReadOnlyCollection<double> GetPowers(RTFMode mode)
            {
                if (m_powers.ContainsKey(mode))
                    return m_powers[mode].AsReadOnly();
                throw new ArgumentException("No receiver calibration for mode: " + mode);
            }
            /// <summary>
            /// Retrieve the raw data associated with this calibration
            /// </summary>
            /// <param name="mode">The mode for which to return data</param>
            /// <returns></returns>
            public ReadOnlyDictionary<double, double[]> GetPoints(RTFMode mode)
            {
                if (m_data.ContainsKey(mode))
                    return new ReadOnlyDictionary<double, double[]>(m_data[mode]);
                throw new ArgumentException("No receiver calibration for mode: " + mode);
            }
            /// <summary>
            /// Part of the calibration process, allows you to add raw ADC values for a given cw power level
            /// </summary>
            /// <param name="mode">The RTF mode of the calibration point</param>
            /// <param name="frequency_kHz">The frequency of the caibration point in kilohertz</param>
            /// <param name="power_dBm">The CW power level at which the calibration measurement was taken</param>
            /// <param name="rawValue">The ADC value read at the given frequency and power</param>
            public void AddPoint(RTFMode mode, double frequency_kHz, double power_dBm, double rawValue)
            {
                // A power must already be registered with SetPowers for that mode. Its position in
                // the sorted list picks the slot in the raw array.
                if (!m_powers.ContainsKey(mode) || m_powers[mode] == null || !m_powers[mode].Contains(power_dBm))
                    throw new ArgumentException(string.Format("{0} dBm ({1}) has not been defined as a valid power for this calibration", power_dBm, mode));
                if (!m_data.ContainsKey(mode) || m_data[mode] == null)
                    m_data[mode] = new SerializableSortedDictionary<double, double[]>();
                // Stored in MHz. For example, 1950000 kHz becomes the key 1950.
                double freq_MHz = frequency_kHz / 1000;
                // A new frequency gets a zero-filled array sized to the power count, so slots not
                // yet measured read as 0.
                if (!m_data[mode].ContainsKey(freq_MHz) || m_data[mode][freq_MHz] == null)
                    m_data[mode][freq_MHz] = new double[m_powers[mode].Count];
                m_data[mode][freq_MHz][m_powers[mode].IndexOf(power_dBm)] = rawValue;
            }
            /// <summary>
            /// Query the calibration to determine the power received based on the raw ADC value given conditions
            /// </summary>
            /// <param name="rtf">The RTF object on which the raw value was measured</param>
            /// <param name="mode">RTF mode in use when raw power was measured</param>
            /// <param name="freq_kHz">The frequency in kHz at which the raw power was measured</param>
            /// <param name="raw">The raw ADC power value measured</param>
            /// <returns>The calibrated power value associated with the settings and ADC value provided</returns>
            public double? GetCalibratedPower(RTF rtf, RTFMode mode, double freq_kHz, double raw)
            {
                // RL and PCAL modes have no table of their own. They are looked up under the mode
                // mapped here, and for RL the mapped mode comes from the device configuration.
                if (mode == RTFMode.RL_1 || mode == RTFMode.RL_2)
                {
                    // Cross calibration for Pri and Ref from SpecAn Measurements
                    mode = rtf.Configuration.Rx.RLPriRxCal;
                }
                else if (mode == RTFMode.PCAL_1)
                    mode = RTFMode.PIM_1;
                else if (mode == RTFMode.PCAL_2)
                    mode = RTFMode.PIM_2;
                // Returns null when there is no table for the resolved mode, rather than throwing
                // as GetPoints and GetPowers do.
                if (m_data == null ||
                    !m_data.ContainsKey(mode) ||
                    !m_powers.ContainsKey(mode))
                    return null;
                return Calibration.GetCalibratedPower(freq_kHz / 1000, raw, m_powers[mode].ToArray(), m_data[mode]);
            }
            #region ISerializable Members
            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a PriRxData object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                // Each serialized collection is preceded by its own precision array, so the two
                // pairs of reads must stay in this order.
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_powers = Serializer.Deserialize<SerializableSortedDictionary<RTFMode, SerializableList<double>>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
                prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_data = Serializer.Deserialize<SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, double[]>>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            #endregion
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    // True once any mode has both powers and data. It does not check that every
                    // mode or every frequency is complete.
                    return m_powers.Count > 0 &&
                        m_data.Count > 0;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPrimary Receiver\nMode\tFrequency (MHz)\tPower (dBm)\tRSSI");
                // Iterates the modes that have powers. Each of those modes is expected to have a
                // data table as well.
                foreach (RTFMode mode in m_powers.Keys)
                {
                    foreach (double f in m_data[mode].Keys)
                    {
                        double freq = f;
                        for (int powerIndex = 0; powerIndex < m_powers[mode].Count; powerIndex++)
                            s.WriteLine("{0}\t{1}\t{2}\t{3}",
                                mode, freq, m_powers[mode][powerIndex],
                                m_data[mode][freq][powerIndex]);
                    }
                }
            }
            #region IEquatable<PriRxData> Members
            /// <summary>
            /// Compares this calibration with another to see if they're identical
            /// </summary>
            /// <param name="other">The other calibration object to compare to this one</param>
            /// <returns>True if this PriRxData is numerically identical to the other</returns>
            public bool Equals(PriRxData other)
            {
                // Throws ArgumentException through GetPoints or GetPowers when other lacks one of
                // this object's modes, instead of returning false.
                foreach (RTFMode mode in m_powers.Keys)
                {
                    ReadOnlyDictionary<double, double[]> others = other.GetPoints(mode);
                    ReadOnlyCollection<double> powers = other.GetPowers(mode);
                    foreach (double d in m_data[mode].Keys)
                    {
                        double f = d;
                        if (!others.ContainsKey(f) || // Compare contents of double arrays
                            m_powers[mode].Count != powers.Count)
                            return false;
                        for (int powerIndex = 0; powerIndex < m_powers[mode].Count; powerIndex++)
                        {
                            if (m_powers[mode][powerIndex] != powers[powerIndex] || m_data[mode][f][powerIndex] != others[f][powerIndex])
                                return false;
                        }
                    }
                }
                // We've passed all our tests
                return true;
            }

            #endregion

        }
        #endregion

        #region RefRxData
        /// <summary>
        /// Response of the reference receiver as measured and adjusted by RTF calibration
        /// Assumes uniform temperature response regardless of the individual device's absolute temperature.
        /// </summary>
        public class RefRxData : Serializer.ISerializable, IEquatable<RefRxData>
        {
            // Contains Frequency and Calibrated Power indexed data
            SerializableSortedDictionary<double, double[]> m_data = new SerializableSortedDictionary<double, double[]>();
            // Contains a sorted list of powers. This is used primarily to add calibrated points in the
            // proper order to the calibration
            SerializableList<double> m_powers = new SerializableList<double>();
            /// <summary>
            /// Used during calibration to differentiate the collections of points taken at each requisite power
            /// </summary>
            /// <param name="powers">The set of powers to use for calibration</param>
            public void SetPowers(ICollection<double> powers)
            {
                // Raw arrays are indexed by the sorted position of each power, so changing the
                // power set clears all data.
                m_powers = new SerializableList<double>(powers);
                m_powers.Sort();
                m_data.Clear();
            }
            /// <summary>
            /// Get the powers that can be measured by this calibration
            /// </summary>
            /// <returns></returns>
            public ReadOnlyCollection<double> GetPowers()
            {
                return m_powers.AsReadOnly();
            }
            /// <summary>
            /// Retrieve the raw data associated with this calibration
            /// </summary>
            /// <returns></returns>
            public ReadOnlyDictionary<double, double[]> GetPoints()
            {
                return new ReadOnlyDictionary<double, double[]>(m_data);
            }
            /// <summary>
            /// Part of the calibration process, allows you to add raw ADC values for a given cw power level
            /// </summary>
            /// <param name="frequency_kHz">The frequency of the caibration point in kilohertz</param>
            /// <param name="power_dBm">The CW power level at which the calibration measurement was taken</param>
            /// <param name="rawValue">The ADC value read at the given frequency and power</param>
            public void AddPoint(double frequency_kHz, double power_dBm, double rawValue)
            {
                if (!m_powers.Contains(power_dBm))
                    throw new ArgumentException(string.Format("{0} dBm has not been defined as a valid power for this calibration", power_dBm));
                // Stored in MHz. For example, 1710000 kHz becomes 1710.
                double freq_MHz = frequency_kHz / 1000;
                // New frequencies start as zero-filled arrays sized to the current power count.
                if (!m_data.ContainsKey(freq_MHz) || m_data[freq_MHz] == null)
                    m_data[freq_MHz] = new double[m_powers.Count];
                m_data[freq_MHz][m_powers.IndexOf(power_dBm)] = rawValue;
            }
            /// <summary>
            /// Query the calibration to determine the power received based on the raw ADC value given conditions
            /// </summary>
            /// <param name="freq_kHz">The frequency in kHz at which the raw power was measured</param>
            /// <param name="raw">The raw ADC power value measured</param>
            /// <returns>The calibrated power value associated with the settings and ADC value provided</returns>
            public double? GetCalibratedPower(double freq_kHz, double raw)
            {
                // Returns null when there is no data, or when the single stored frequency does not
                // match exactly.
                return Calibration.GetCalibratedPower(freq_kHz / 1000, raw, m_powers.ToArray(), m_data);
            }
            #region ISerializable Members
            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a RefRxData object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_powers = Serializer.Deserialize<SerializableList<double>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
                prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double[]>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            #endregion
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    // True once any powers and any frequency have been added.
                    return m_powers.Count > 0 &&
                        m_data.Count > 0;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nReference Receiver\nFrequency (MHz)\tPower (dBm)\tRSSI");
                foreach (double f in m_data.Keys)
                {
                    double freq = f;
                    for (int powerIndex = 0; powerIndex < m_powers.Count; powerIndex++)
                        s.WriteLine("{0}\t{1}\t{2}",
                            freq, m_powers[powerIndex],
                            m_data[freq][powerIndex]);
                }
            }
            #region IEquatable<RefRxData> Members
            /// <summary>
            /// Compares this calibration with another to see if they're identical
            /// </summary>
            /// <param name="other">The other calibration object to compare to this one</param>
            /// <returns>True if this RefRxData is numerically identical to the other</returns>
            public bool Equals(RefRxData other)
            {
                ReadOnlyDictionary<double, double[]> others = other.GetPoints();
                ReadOnlyCollection<double> powers = other.GetPowers();
                foreach (double d in m_data.Keys)
                {
                    // The power lists are compared element by element.
                    double f = d;
                    if (!others.ContainsKey(f) || // Compare contents of double arrays
                        m_powers.Count != powers.Count)
                        return false;
                    for (int powerIndex = 0; powerIndex < m_powers.Count; powerIndex++)
                    {
                        if (m_powers[powerIndex] != powers[powerIndex] || m_data[f][powerIndex] != others[f][powerIndex])
                            return false;
                    }
                }
                // We've passed all our tests
                return true;
            }

            #endregion
        }
        #endregion

        #region PhaseDetectorData
        /// <summary>
        /// Response of the phase detector as measured and adjusted by RTF calibration
        /// </summary>
        public class PhaseDetectorData : Serializer.ISerializable, IEquatable<PhaseDetectorData>
        {
            // All phase detector modes are handled as a single, combined ADC value. All we care about is the ADC value
            SerializableSortedDictionary<double, double> m_data = new SerializableSortedDictionary<double, double>();
            /// <summary>
            /// Instantiates a new, blank PhaseDetectorData object
            /// </summary>
            public PhaseDetectorData()
            {
            }
            /// <summary>
            /// Part of the calibration process, allows you to add raw ADC values for a given phase
            /// </summary>
            /// <param name="phase_deg">The phase at which the calibration point was taken</param>
            /// <param name="rawValue">The ADC value read at the given phase</param>
            public void AddPoint(double phase_deg, double rawValue)
            {
                // Adding the same phase again overwrites the earlier raw value.
                m_data[phase_deg] = rawValue;
            }
            /// <summary>
            /// Query the calibration to determine the phase received based on the raw ADC value
            /// </summary>
            /// <param name="raw">The raw ADC phase value measured</param>
            /// <returns>The calibrated phase value associated with the given ADC value</returns>
            public double? GetCalibratedPhase_deg(double rawValue)
            {
                // Handle our non-existant-value condition here
                // Generate a list of measured phases
                List<double> phases = new List<double>(m_data.Keys);
                // Values follow key order, so raws are in phase order. The bracket search in
                // LinearInterpolate requires them to be ascending too.
                List<double> raws = new List<double>(m_data.Values);
                double? result = Calibration.LinearInterpolate(rawValue, raws.ToArray(), phases.ToArray());
                // The interpolated phase may fall outside the usual range after extrapolation, so
                // it is passed through ReducePhase. A null result, which means no data, is
                // returned unchanged.
                if (result.HasValue)
                    result = Mirotix.Platform.Maths.ReducePhase(result.Value);
                return result;
            }
            #region ISerializable Members

            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a PhaseDetectorData object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            /// <summary>
            /// Get the collection of data points making up this calibration
            /// </summary>
            /// <returns></returns>
            public ReadOnlyDictionary<double, double> GetPoints()
            {
                return new ReadOnlyDictionary<double, double>(m_data);
            }
            /// <summary>
            /// Flush this calibration data
            /// </summary>
            public void ClearPoints()
            {
                m_data.Clear();
            }
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    // One point is enough for this to be true, but with one point
                    // GetCalibratedPhase_deg answers only an exact raw match.
                    return m_data.Count > 0;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPhase Detector\nPhase (deg)\tRaw Value");
                foreach (double phase in m_data.Keys)
                {
                    s.WriteLine("{0}\t{1}",
                        phase,
                        m_data[phase]);
                }
            }
            #endregion

            #region IEquatable<PhaseDetectorData> Members
            /// <summary>
            /// Compares this calibration with another to see if they're identical
            /// </summary>
            /// <param name="other">The other calibration object to compare to this one</param>
            /// <returns>True if this PhaseDetectorData is numerically identical to the other</returns>
            public bool Equals(PhaseDetectorData other)
            {
                ReadOnlyDictionary<double, double> others = other.GetPoints();
                // Walks only this object's phases, comparing the raw values exactly.
                foreach (double d in m_data.Keys)
                {
                    if (!others.ContainsKey(d) || m_data[d] != others[d])
                        return false;
                }
                // We've passed all our tests
                return true;
            }

            #endregion
        }
        #endregion

        #region ReflectometerData
        /// <summary>
        /// Calibration of the reflectometer as measured via SOL
        /// </summary>
        public class ReflectometerData : Serializer.ISerializable, IEquatable<ReflectometerData>
        {
            /// <summary>
            /// Provides constants for defining ReflectometerData collections
            /// </summary>
            public enum Constant : byte { A, B, C }

            // Stored by constant type, and then by RTF mode, total of three possible entries per mode
            SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, ComplexNumber>>[] m_data;
           
            /// <summary>
            /// Instantiate a new, empty Reflectometer calibration
            /// </summary>
            public ReflectometerData()
            {
                // Sized from the enum so that each constant's index is valid.
                m_data = new SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, ComplexNumber>>[Enum.GetValues(typeof(Constant)).Length];
                for (int i = 0; i < m_data.Length; i++)
                    m_data[i] = new SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, ComplexNumber>>();
            }
            /// <summary>
            /// Clears all calibration data. New calibration will begin again at SOL-0
            /// </summary>
            public void Clear()
            {
                // Keeps the three slots and empties each one, so AddPoint can be used again right
                // away.
                if (m_data != null)
                    for (int i = 0; i < m_data.Length; i++)
                        m_data[i].Clear();
            }
            /// <summary>
            /// Adds a single calibration point to this reflectometer calibration
            /// </summary>
            /// <param name="path"></param>
            /// <param name="freq_kHz"></param>
            /// <param name="c"></param>
            /// <param name="n"></param>
            public void AddPoint(RTFMode path, double freq_kHz, Constant c, ComplexNumber n)
            {
                // The enum's byte value is used directly as the array index.
                int si = (byte)c;
                double freq_MHz = freq_kHz / 1000;
                if (!m_data[si].ContainsKey(path) ||
                    m_data[si][path] == null)
                    m_data[si][path] = new SerializableSortedDictionary<double, ComplexNumber>();
                // A repeated frequency for the same path and constant overwrites the earlier
                // point.
                m_data[si][path][freq_MHz] = n;
            }
            /// <summary>
            /// Query the calibration to determine the [complex] reflection coefficient
            /// </summary>
            /// <returns></returns>
            public ReflectionCoefficient GetReflectionCoefficient(double freq_kHz, double primPwr_dBm, double refPwr_dBm, double Phase_deg, RTFMode mode)
            {
                // Fails with ArgumentOutOfRangeException from GetPoint when the frequency is
                // outside the calibrated range of any constant.
                return new ReflectionCoefficient(GetComplexValue(freq_kHz, primPwr_dBm, refPwr_dBm, Phase_deg, mode));
            }
            /// <summary>
            /// Query the calibration to determine the [complex] reflection coefficient value
            /// </summary>
            /// <returns></returns>
            public ComplexNumber GetComplexValue(double freq_kHz, double primPwr_dBm, double refPwr_dBm, double Phase_deg, RTFMode mode)
            {
                // Calculate Raw Rho in Complex Format
                ComplexNumber _RawRho = Gardezo.Maths.SpectralAnalysis.EstimatorUtils.ToComplexRL(primPwr_dBm - refPwr_dBm, Phase_deg);
                
                // Pull SOL A, B, and C Point From Cal File
                ComplexNumber A = GetPoint(mode, freq_kHz, Constant.A);
                // All three constants must exist for this mode. A missing mode throws
                // KeyNotFoundException from the dictionary lookup.
                ComplexNumber B = GetPoint(mode, freq_kHz, Constant.B);
                ComplexNumber C = GetPoint(mode, freq_kHz, Constant.C);
                
                // Calculate S11 Correction
                return (_RawRho - A) / (B - C * _RawRho);
                
            }
            /// <summary>
            /// Retrieves a specific measured point used to create this calibration
            /// </summary>
            /// <param name="path"></param>
            /// <param name="freq_kHz"></param>
            /// <param name="c"></param>
            /// <returns></returns>
            public ComplexNumber GetPoint(RTFMode path, double freq_kHz, Constant c)
            {
                // Make sure this frequency will actually be interpolated
                double freq_MHz = freq_kHz / 1000;
                // Keys come from a sorted dictionary, so the first and last entries bound the
                // calibrated range.
                List<double> freqs = new List<double>(m_data[(int)((byte)c)][path].Keys);
                // The range check is inclusive, so the end frequencies themselves are accepted.
                // Extrapolation is refused.
                if (freq_MHz < freqs[0] || freq_MHz > freqs[freqs.Count - 1])
                    throw new ArgumentOutOfRangeException("Frequency", freq_kHz,
                        "Cannot extrapolate reflectometer calibration. " + freq_kHz + " kHz is outside of calibrated range.");
                // Interpolate
                List<ComplexNumber> values = new List<ComplexNumber>(m_data[(int)((byte)c)][path].Values);
                return Mirotix.Platform.ComplexMath.Interpolate(freq_MHz, freqs, values);
            }
            /// <summary>
            /// Gets the data points for the specified constant, for the specified mode, as an implicit mapping of Frequency->ComplexNumber
            /// </summary>
            /// <param name="c"></param>
            /// <param name="m"></param>
            /// <returns></returns>
            public ReadOnlyDictionary<double, ComplexNumber> GetPoints(Constant c, RTFMode m)
            {
                int si = (byte)c;
                // Returns null instead of throwing for an unknown mode or a missing slot.
                if (m_data != null && 
                    m_data.Length > si &&
                    m_data[si] != null && 
                    m_data[si].ContainsKey(m))
                    return new ReadOnlyDictionary<double, ComplexNumber>(m_data[si][m]);
                return null;
            }
            /// <summary>
            /// Return a list of valid modes for this calibration. Should really only be LO or RL
            /// </summary>
            public ReadOnlyCollection<RTFMode> Modes
            {
                get
                {
                    // A fixed list, independent of which modes actually hold data.
                    return new ReadOnlyCollection<RTFMode>(
                        new RTFMode[] { 
                            RTFMode.RL_1,
                            RTFMode.RL_2,
                        });
                }
            }

            #region ISerializable Members

            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a ReflectometerData object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                // Replaces the whole array with whatever length was serialized.
                m_data = Serializer.Deserialize<SerializableSortedDictionary<RTFMode, SerializableSortedDictionary<double, ComplexNumber>>[]>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            #endregion
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    bool result = m_data != null;
                    // Requires every constant to have at least one mode. It does not require the
                    // same modes or frequencies across constants.
                    foreach (Constant c in Enum.GetValues(typeof(Constant)))
                        result = result &&
                            m_data[(int)((byte)c)] != null &&
                            m_data[(int)((byte)c)].Count > 0;
                    return result;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                foreach (Constant c in Enum.GetValues(typeof(Constant)))
                    foreach (RTFMode mode in m_data[(int)((byte)c)].Keys)
                    {
                        s.WriteLine("\nReflectometer OSL Path {0} {1}\nFreq (MHz)\tReal\tImag", mode, c);
                        foreach (double f in m_data[(int)((byte)c)][mode].Keys)
                        {
                            ComplexNumber value = m_data[(int)((byte)c)][mode][f];
                            s.WriteLine("{0}\t{1} {2}i", f, value.Real, value.Imag);
                        }
                    }
            }
            #region IEquatable<ReflectometerData> Members

            public bool Equals(ReflectometerData other)
            {
                foreach (Constant c in Enum.GetValues(typeof(Constant)))
                    foreach (RTFMode m in m_data[(int)((byte)c)].Keys)
                    {
                        // Returns null when other lacks this mode, and the ContainsKey call below
                        // then throws.
                        ReadOnlyDictionary<double, ComplexNumber> others = other.GetPoints(c, m);
                        foreach (double d in m_data[(int)((byte)c)][m].Keys)
                        {
                            // ComplexNumber is compared with !=, so the result depends on how that
                            // type defines the operator.
                            if (!others.ContainsKey(d) || m_data[(int)((byte)c)][m][d] != others[d])
                                return false;
                        }
                    }
                return true;
            }

            #endregion
        }
        #endregion

        #region CalStandardsData
        /// <summary>
        /// Calibration of the calibration standards used by rtfcal.exe as measured and adjusted by RTF calibration
        /// </summary>
        public class CalStandardsData : Serializer.ISerializable, IEquatable<CalStandardsData>
        {
            /// <summary>
            /// Calibration standards
            /// </summary>
            public enum Standard : byte { Standard_1, Standard_2, Standard_3 }
            // Stored by standard, one frequency table per standard
            SerializableSortedDictionary<double, ComplexNumber>[] m_data;
            
            /// <summary>
            /// Constructor
            /// </summary>
            public CalStandardsData() 
            {
                m_data = new SerializableSortedDictionary<double, ComplexNumber>[Enum.GetValues(typeof(Standard)).Length];
                for (int i = 0; i < m_data.Length; i++)
                    m_data[i] = new SerializableSortedDictionary<double, ComplexNumber>();
            }

            /// <summary>
            /// Load calibration standards corrections from file
            /// </summary>
            /// <param name="std">Intended calibration standard to be loaded</param>
            /// <param name="fileName">File to be loaded from</param>
            public void LoadFromFile(Standard std, string fileName)
            {
                // Replaces any existing table for this standard.
                StreamReader reader = new StreamReader(new FileStream(fileName, FileMode.Open));
                m_data[(int)(byte)std] = new SerializableSortedDictionary<double,ComplexNumber>();
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each line must hold tab-separated frequency (MHz), then magnitude, then
                    // phase. A line with fewer columns throws IndexOutOfRangeException.
                    String[] cols = line.Split('\t');
                    // Parsed with the invariant culture so a decimal point is read the same way on
                    // every machine locale.
                    double freq_MHz = System.Convert.ToDouble(cols[0], System.Globalization.CultureInfo.InvariantCulture);
                    double mag = System.Convert.ToDouble(cols[1], System.Globalization.CultureInfo.InvariantCulture);
                    double phase = System.Convert.ToDouble(cols[2], System.Globalization.CultureInfo.InvariantCulture);
                    // Multiplied by 1000 because AddPoint takes kHz and divides by 1000 again. For
                    // example, 1800 MHz becomes 1800000 kHz and is stored as 1800.
                    AddPoint(freq_MHz * 1000, std, new ComplexNumber(mag, phase));
                }
                // Reached only when every line parses, so an exception leaves the reader open.
                reader.Close();
            }
            /// <summary>
            /// Adds a single calibration standards correction point 
            /// </summary>
            /// <param name="freq_kHz"></param>
            /// <param name="standard"></param>
            /// <param name="n"></param>
            public void AddPoint(double freq_kHz, CalStandardsData.Standard standard, ComplexNumber n)
            {
                // Store in MHz
                int si = (byte)standard;
                double freq_MHz = freq_kHz / 1000;
                // A repeated frequency overwrites the earlier point.
                m_data[si][freq_MHz] = n;
            }
            /// <summary>
            /// Retrieves a specific calibration standards correction point
            /// </summary>
            /// <param name="freq_kHz"></param>
            /// <param name="s"></param>
            /// <returns></returns>
            public ComplexNumber GetPoint(double freq_kHz, CalStandardsData.Standard s)
            {
                // Make sure this frequency will actually be interpolated
                double freq_MHz = freq_kHz / 1000;
                List<double> freqs = new List<double>(m_data[(int)(byte)s].Keys);
                // Inclusive range check against the sorted keys. Extrapolation is refused.
                if (freq_MHz < freqs[0] || freq_MHz > freqs[freqs.Count - 1])
                    throw new ArgumentOutOfRangeException("Frequency", freq_kHz,
                        "Cannot extrapolate calibration standards data. " + freq_kHz + " kHz is outside of calibrated range.");
                // Interpolate
                List<ComplexNumber> values = new List<ComplexNumber>(m_data[(int)(byte)s].Values);
                return Mirotix.Platform.ComplexMath.Interpolate(freq_MHz, freqs, values);
            }
            /// <summary>
            /// Gets the data points for the specified standard as an implicit mapping of Frequency->ComplexNumber
            /// </summary>
            /// <param name="s"></param>
            /// <returns></returns>
            public ReadOnlyDictionary<double, ComplexNumber> GetPoints(CalStandardsData.Standard s)
            {
                // Returns the table even when it is empty. It is null only when the slot index is
                // out of range.
                if (m_data != null && 
                    m_data.Length > (byte)s)
                    return new ReadOnlyDictionary<double, ComplexNumber>(m_data[(int)(byte)s]);
                return null;
            }
            #region ISerializable Members

            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a CalStandards object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, ComplexNumber>[]>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            #endregion

            #region ISerializable Members
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    bool result = m_data != null;
                    // True only when all three standards have at least one point.
                    foreach (Standard c in Enum.GetValues(typeof(Standard)))
                        result = result &&
                            m_data[(int)((byte)c)] != null &&
                            m_data[(int)((byte)c)].Count > 0;
                    return result;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                foreach (Standard standard in Enum.GetValues(typeof(Standard)))
                {
                    s.WriteLine("\nCal Standard {0}\nFreq (MHz)\tReal\tImag", standard);
                    foreach (double f in m_data[(int)((byte)standard)].Keys)
                    {
                        ComplexNumber value = m_data[(int)((byte)standard)][f];
                        s.WriteLine("{0}\t{1} {2}i", f, value.Real, value.Imag);
                    }
                }
            }
            #endregion

            #region IEquatable<CalStandardsData> Members

            public bool Equals(CalStandardsData other)
            {
                foreach (Standard std in Enum.GetValues(typeof(Standard)))
                    {
                        ReadOnlyDictionary<double, ComplexNumber> others = other.GetPoints(std);
                        foreach (double d in m_data[(int)((byte)std)].Keys)
                        {
                            // Looks up by exact MHz key and compares with the ComplexNumber !=
                            // operator.
                            if (!others.ContainsKey(d) || m_data[(int)((byte)std)][d] != others[d])
                                return false;
                        }
                    }
                return true;
            }

            #endregion
        }
        #endregion

        #region PhaseOffsetData
        /// <summary>
        /// Provides a baseline calibration of the relative phase offset between primary
        /// and reference receivers
        /// </summary>
        public class PhaseOffsetData : Serializer.ISerializable, IEquatable<PhaseOffsetData>
        {
            // Phase offset indexed by frequency (MHz)
            SerializableSortedDictionary<double, double> m_data = new SerializableSortedDictionary<double, double>();
            /// <summary>
            /// Instantiates a new, blank PhaseOffsetData object
            /// </summary>
            public PhaseOffsetData()
            {
            }

            /// <summary>
            /// Add a Point to the Phase Offset Cal record
            /// </summary>
            /// <param name="frequency_kHz">Frequency</param>
            /// <param name="phaseOffset_deg">Measured Phase Offset</param>
            public void AddPoint(double frequency_kHz, double phaseOffset_deg)
            {
                // Stored under the MHz key. For example, 2100000 kHz becomes 2100. A repeated
                // frequency overwrites.
                m_data[frequency_kHz / 1000] = phaseOffset_deg;
            }

            /// <summary>
            /// Query the calibration to determine the relative phase offset between
            /// primary and reference receivers at a given frequency
            /// </summary>
            /// <param name="frequency_kHz">The frequency in kHz at which to retrieve the phase offset</param>
            /// <returns>The phase offset value associated with the requested frequency</returns>
            public double? GetPhaseOffset_deg(double frequency_kHz)
            {
                double freq_MHz = frequency_kHz/1000;
                // Handle our non-existant-value condition here
                // Generate a list of measured phases
                List<double> frequencies = new List<double>(m_data.Keys);
                List<double> phaseOffsets = new List<double>(m_data.Values);
                // Uses the same interpolation as the receivers. Outside the table it extrapolates
                // with up to five points, and it returns null when the table is empty.
                return LinearInterpolate(freq_MHz, frequencies.ToArray(), phaseOffsets.ToArray());
            }

            #region ISerializable Members

            /// <summary>
            /// Restore this calibration from its serialized form
            /// </summary>
            /// <param name="bytes">Serialized form of a PhaseOffsetData object</param>
            /// <param name="index">Index to read from when deserializing</param>
            public void Deserialize(byte[] bytes, ref int index, Queue<Serializer.Precision> precisions, int version)
            {
                Serializer.Precision[] prec = (Serializer.Precision[])Serializer.Deserialize<Serializer.Precision[]>(bytes, ref index);
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double>>(bytes, ref index, new Queue<Serializer.Precision>(prec), 0);
            }
            /// <summary>
            /// Get the collection of data points making up this calibration
            /// </summary>
            /// <returns></returns>
            public ReadOnlyDictionary<double, double> GetPoints()
            {
                return new ReadOnlyDictionary<double, double>(m_data);
            }
            /// <summary>
            /// Flush this calibration data
            /// </summary>
            public void ClearPoints()
            {
                m_data.Clear();
            }
            /// <summary>
            /// Determines if this calibration contains all the data required to ensure proper power measurements
            /// </summary>
            public bool IsLoaded
            {
                get
                {
                    // True with a single point, but a single point answers only that exact
                    // frequency.
                    return m_data.Count > 0;
                }
            }
            /// <summary>
            /// Write this calibration object's data to a text file
            /// </summary>
            /// <param name="s"></param>
            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPhase Offset\nFrequency (MHz)\tPhase Offset (deg)");
                foreach (double f in m_data.Keys)
                {
                    s.WriteLine("{0}\t{1}",
                        f,
                        m_data[f]);
                }
            }
            #endregion

            #region IEquatable<PhaseOffsetData> Members
            /// <summary>
            /// Compares this calibration with another to see if they're identical
            /// </summary>
            /// <param name="other">The other calibration object to compare to this one</param>
            /// <returns>True if this PhaseOffsetData is numerically identical to the other</returns>
            public bool Equals(PhaseOffsetData other)
            {
                ReadOnlyDictionary<double, double> others = other.GetPoints();
                foreach (double d in m_data.Keys)
                {
                    // Compares exact MHz keys and exact offsets for this object's frequencies.
                    if (!others.ContainsKey(d) || m_data[d] != others[d])
                        return false;
                }
                // We've passed all our tests
                return true;
            }

            #endregion
        }
        #endregion
    }
}
