/*
 * Holds one instrument calibration and turns raw readings into calibrated values by linear
 * interpolation over its tables. The tables are receiver tables, phase-detector and phase-offset
 * curves, per-port reflectometer constants and calibration standards, plus three scalar
 * corrections. Save writes a bzip2-compressed file of length-prefixed blocks in a fixed order, and
 * Open reads that same order back, so the two must change together. Store, Load and Verify run on
 * a thread-pool thread and wrap Save or Open around a file moved to or from the RTF object, then
 * report through TransferComplete or VerifyComplete. Each nested data class serializes its own
 * precision array ahead of its members and compares itself point by point against another
 * instance. The two static helpers at the end do the interpolation for the receiver,
 * phase-detector and phase-offset classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Ionic.BZip2;
using Gardezo.Platform;
using Gardezo.Platform.Collections;
using Gardezo.Platform.Pim;
using static Gardezo.Platform.Serializer;

namespace Gardezo.RtfCore
{
    /// <summary>
    /// Equality covers the measured tables and the three scalar corrections only; DueDate, CalDate,
    /// Version, CalibrationEventId and CalStandards are not compared.
    /// </summary>
    public class Calibration : IEquatable<Calibration>
    {
        /// <summary>
        /// Written first by Save; Open rejects any file whose first uint differs from it.
        /// </summary>
        private const uint FILE_ID = 0x19801121;
        /// <summary>
        /// Highest layout Open accepts. Open also sets Version to this value after a successful
        /// read, so a loaded older file is saved again in the newest layout.
        /// </summary>
        public const uint LATEST_VERSION = 2;
        /// <summary>
        /// Local folder that Store, Load and Verify create and use for files exchanged with the
        /// RTF; it is a public field, so it can be redirected before those calls.
        /// </summary>
        public String AppDataPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Gardezo"), "RTFCalibrations");

        /// <summary>
        /// Layout version written by Save; Open overwrites it with the file's value while reading.
        /// </summary>
        public uint Version = LATEST_VERSION;

        public PriRxData PriRx = new PriRxData();
        public RefRxData RefRx = new RefRxData();
        public PhaseDetectorData PhaseDet = new PhaseDetectorData();
        public PhaseOffsetData PhaseOffset = new PhaseOffsetData();
        /// <summary>
        /// Both ports are created up front because Save, Open, Equals and Dump index Port1 and
        /// Port2 directly, without checking that they exist.
        /// </summary>
        public Dictionary<FrontPort, ReflectometerData> Reflectometer = new Dictionary<FrontPort, ReflectometerData>() { { FrontPort.Port1, new ReflectometerData() }, { FrontPort.Port2, new ReflectometerData() } };
        public CalStandardsData CalStandards = new CalStandardsData();

        /// <summary>
        /// Device used by Store, Load and Verify. It is null when the parameterless constructor is
        /// used; then those three methods throw NullReferenceException at the IsOpened check, while
        /// Save, Open and Dump still work.
        /// </summary>
        private readonly RTF m_rtf;

        /// <summary>
        /// Always stored in UTC: a Local value is converted, and an Unspecified one is refused
        /// because its offset cannot be known. Open marks unspecified values from a file as UTC
        /// before assigning them, so it never reaches this throw.
        /// </summary>
        public DateTime DueDate
        {
            get => m_dueDate;
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));
                }
                m_dueDate = value.ToUniversalTime();
            }
        }
        private DateTime m_dueDate;

        /// <summary>
        /// Same UTC rule as DueDate. Store also uses this value in the file name, and Save uses it
        /// for the file's creation time.
        /// </summary>
        public DateTime CalDate
        {
            get => m_calDate;
            set
            {
                if (value.Kind == DateTimeKind.Unspecified)
                {
                    throw new ArgumentException("DateTime kind must be specified.", nameof(value));
                }
                m_calDate = value.ToUniversalTime();
            }
        }
        private DateTime m_calDate;

        /// <summary>
        /// Optional. Save writes it into the header only when it has a value, and Open sets it to
        /// null when the header ends after the two dates.
        /// </summary>
        public int? CalibrationEventId { get; set; }

        /// <summary>
        /// Synthesizer LO and RL reference oscillator frequency offset correction in ppm.
        /// </summary>
        public double LORefOscCorrection_ppm { get; set; }
        /// <summary>
        /// Saved in its own block after the LO correction. Open resets it to 0 before reading, so a
        /// zero-length block gives 0.
        /// </summary>
        public double RLRefOscCorrection_ppm { get; set; }

        /// <summary>
        /// IF filter frequency offset correction in kHz.
        /// </summary>
        public double FilterOffset_kHz { get; set; }

        /// <summary>
        /// The backing fields are set directly, so the setters' kind checks are skipped; UtcNow
        /// already has Utc kind. The due date is set one year after the calibration date.
        /// </summary>
        public Calibration()
        {
            m_calDate = DateTime.UtcNow;
            m_dueDate = m_calDate.AddYears(1);
        }

        /// <summary>
        /// Only this constructor gives Store, Load and Verify a device to work with.
        /// </summary>
        public Calibration( RTF rtf ) : this()
        {
            m_rtf = rtf;
        }

        /// <summary>
        /// Write a calibration file to RTF.
        /// NOTE: this method executes asynchronously. Use the TransferComplete
        /// event to determine when the method completes.
        /// </summary>
        public void Store()
        {
			// Checked on the caller's thread, so this exception is thrown directly rather than
			// passed to TransferComplete.
			if (!m_rtf.IsOpened)
			{
				throw new InvalidOperationException("RTF must be opened to save calibration.");
			}
			// save to disk
			System.Threading.ThreadPool.QueueUserWorkItem( delegate(object notUsed)
			{
				// Any failure below (directory, Save or device write) is caught and handed to
				// TransferComplete instead of escaping on the pool thread.
				Exception exception = null;
				try
				{
					Directory.CreateDirectory( AppDataPath );
					// The name is the serial number, a dash, and the UTC calibration time
					// formatted with the invariant culture. The same calibration therefore maps to
					// the same .rcf name whatever the machine's locale.
					string calDateName = CalDate.ToUniversalTime().ToString( "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture );
					FileInfo f = Save (AppDataPath + Path.DirectorySeparatorChar + m_rtf.SerialNumber + "-" + calDateName + ".rcf");
					// The local file is written first and the device copy is made from it; if Save
					// throws, this step is skipped.
					m_rtf.WriteCalFile(f, CalDate);
				}
				catch( Exception e )
				{
					exception = e;
				}

				// Raised on the thread-pool thread, with a null exception on success, so handlers
				// run off the caller's thread.
				if( TransferComplete != null )
				{
					TransferComplete( this, TransferMode.Store, exception );
				}
			} );
		}

        /// <summary>
        /// Layout is the file id, the version, then blocks each preceded by a uint byte count, all
        /// inside one bzip2 stream. Block order is header, PriRx, RefRx, PhaseDet, Port1
        /// reflectometer, a zero-length block, PhaseOffset, LO, RL, filter, Port2 reflectometer.
        /// Open reads exactly this order. CalStandards is not written.
        /// </summary>
        public FileInfo Save( string fileName )
        {
	        // Only null or empty is rejected here; other bad paths fail later in FileInfo or
	        // Create.
	        if( string.IsNullOrEmpty( fileName ) )
            {
                throw new ArgumentException( "Filename must not be null or empty", nameof( fileName ) );
            }
            FileInfo f = new FileInfo (fileName);
            // Creates any missing parent folders, so callers may pass a path in a new folder;
            // existing folders are left alone.
            Directory.CreateDirectory (f.DirectoryName);
            // f.Create truncates an existing file. Disposing the bzip2 stream flushes the
            // compressed data and closes the file before the creation time is set below.
            using( BZip2OutputStream outStream = new BZip2OutputStream(f.Create()) )
            {
                List<byte> sp = new List<byte>();

                // id
                sp.AddRange(Serializer.Serialize(FILE_ID));

                // version
                sp.AddRange(Serializer.Serialize(Version));
                // Id and version carry no length prefix because Open reads them as two bare uints.
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // header
                sp.AddRange(Serializer.Serialize(DueDate.ToBinary()));
                sp.AddRange(Serializer.Serialize(CalDate.ToBinary()));
	            // Leaving the id out, rather than writing a placeholder, lets Open use the header
	            // length to tell whether it is present.
	            if( CalibrationEventId != null )
	            {
		            sp.AddRange(Serializer.Serialize(CalibrationEventId.Value));
	            }
                // The count is inserted in front of the payload it measures, so Open can allocate
                // a buffer of that size and read the block whole; a payload of n bytes is preceded
                // by the uint n.
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Primary Rx
                sp.AddRange(Serializer.Serialize(PriRx));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Reference Rx
                sp.AddRange(Serializer.Serialize(RefRx));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // PhaseDetector
                sp.AddRange(Serializer.Serialize(PhaseDet));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Reflectometer Port 1
                sp.AddRange(Serializer.Serialize(Reflectometer[FrontPort.Port1]));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Empty block
                sp.InsertRange(0, Serializer.Serialize((uint)0));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // PhaseOffset
                sp.AddRange(Serializer.Serialize(PhaseOffset));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // LO Synth
                sp.AddRange(Serializer.Serialize(LORefOscCorrection_ppm));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // RL Synth
                sp.AddRange(Serializer.Serialize(RLRefOscCorrection_ppm));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Filter
                sp.AddRange(Serializer.Serialize(FilterOffset_kHz));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();

                // Reflectometer Port 2
                sp.AddRange(Serializer.Serialize(Reflectometer[FrontPort.Port2]));
                sp.InsertRange(0, Serializer.Serialize((uint)sp.Count));
                outStream.Write(sp.ToArray(), 0, sp.Count);
                sp.Clear();
            }
            // Set after the stream has been disposed and the file closed, using the UTC
            // calibration time.
            File.SetCreationTimeUtc (f.FullName, CalDate);
            return f;
        }

        /// <summary>
        /// Loads calibration data from a file on RTF.
        /// NOTE: This method executes asynchronously. Use the TransferComplete
        /// event to determine when the method completes.
        /// </summary>
        public void Load()
        {
			// As in Store, this check throws on the caller's thread rather than through
			// TransferComplete.
			if (!m_rtf.IsOpened)
			{
				throw new InvalidOperationException("RTF must be opened to load calibration.");
			}
			System.Threading.ThreadPool.QueueUserWorkItem(delegate(object notUsed)
			{
				Exception exception = null;
				try
				{
					Directory.CreateDirectory( AppDataPath );
					// Fixed per-serial name, so each Load overwrites the previous local copy for
					// that instrument.
					string targetLocation = AppDataPath + Path.DirectorySeparatorChar + m_rtf.SerialNumber + ".rcf";
					Console.WriteLine("[RTFCore.Calibration] - Load() - filename: {0}", targetLocation);
					// Tells RTF to copy the file from its internal storage to program space.
					FileInfo f = m_rtf.ReadCalFile(targetLocation);

					// This instance's fields are replaced here on the pool thread, before
					// TransferComplete is raised.
					Open(f);
				}
				catch( Exception e )
				{
					exception = e;
				}

				if( TransferComplete != null )
				{
					TransferComplete( this, TransferMode.Load, exception );
				}
			});
		}

		/// <summary>
		/// Reads the layout Save writes and overwrites this instance. Each block is read whole into
		/// a buffer of its stated size and then parsed. The index &lt; size tests let a zero-length
		/// block leave a table member as it was, while the three scalars are reset to 0 first.
		/// Throws FileLoadException for a wrong id or a version above LATEST_VERSION.
		/// </summary>
		public void Open( FileInfo file )
        {
            if( file == null )
            {
                throw new ArgumentException( "File must not be null", nameof( file ) );
            }

            uint size;
            int index;
            byte[] data;

            using (BZip2InputStream inStream = new BZip2InputStream(file.Open(FileMode.Open)))
            {
                // Check Id
                uint id = ReadUInt32(inStream);
                if (id != FILE_ID)
                {
                    throw new FileLoadException("Incorrect file type.");
                }

                // Version
                Version = ReadUInt32(inStream);
                if (Version > LATEST_VERSION)
                {
                    throw new FileLoadException("Unsupported file version.");
                }

                index = 0;
                // Header
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                // A header written without an event id holds only the two dates, so after they are
                // read index equals size and the id is set to null below.
                if (index < size)
                {
                    DateTime t = Serializer.Deserialize<DateTime>(data, ref index);
                    // Values read with unspecified kind are taken as UTC, because the DueDate and
                    // CalDate setters throw on Unspecified.
                    if (t.Kind == DateTimeKind.Unspecified)
                    {
                        t = DateTime.SpecifyKind(t, DateTimeKind.Utc);
                    }
                    DueDate = t;
                }
                if (index < size)
                {
                    DateTime t = Serializer.Deserialize<DateTime>(data, ref index);
                    if (t.Kind == DateTimeKind.Unspecified)
                    {
                        t = DateTime.SpecifyKind(t, DateTimeKind.Utc);
                    }
                    CalDate = t;
                }
                if (index < size)
                {
                    CalibrationEventId = Serializer.Deserialize<int>( data, ref index );
                }
                else
                {
                    CalibrationEventId = null;
                }

                index = 0;
                // Primary Rx
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);

                // An empty block leaves PriRx as it was rather than clearing it; the same holds
                // for the other table blocks below.
                if (index < size)
                {
                    PriRx = Serializer.Deserialize<PriRxData>(data, ref index);
                }

                index = 0;
                // Reference Rx
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    RefRx = Serializer.Deserialize<RefRxData>(data, ref index);
                }

                index = 0;
                // Phase Detector
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    PhaseDet = Serializer.Deserialize<PhaseDetectorData>(data, ref index);
                }

                index = 0;
                // Reflectometer Port 1
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    Reflectometer[FrontPort.Port1] = Serializer.Deserialize<ReflectometerData>(data, ref index);
                }

                // Empty block, read regardless of version.
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);

                // Version 1 files have no PhaseOffset block. For them the next block is the LO
                // correction, and PhaseOffset keeps its current value.
                if (Version != 1)
                {
                    index = 0;
                    // PhaseOffset
                    size = ReadUInt32(inStream);
                    data = new byte[size];
                    inStream.Read(data, 0, data.Length);
                    if (index < size)
                    {
                        PhaseOffset = Serializer.Deserialize<PhaseOffsetData>(data, ref index);
                    }
                }

                // Reset before reading so a zero-length block yields 0 rather than a value left
                // from earlier.
                this.LORefOscCorrection_ppm = 0;
                index = 0;
                // LO Synth
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    LORefOscCorrection_ppm = Serializer.Deserialize<double>(data, ref index);
                }

                RLRefOscCorrection_ppm = 0;
                index = 0;
                // RL Synth
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    RLRefOscCorrection_ppm = Serializer.Deserialize<double>(data, ref index);
                }

                this.FilterOffset_kHz = 0;
                index = 0;
                // Filter
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    FilterOffset_kHz = Serializer.Deserialize<double>(data, ref index);
                }
                index = 0;
                // Reflectometer Port 2
                size = ReadUInt32(inStream);
                data = new byte[size];
                inStream.Read(data, 0, data.Length);
                if (index < size)
                {
                    Reflectometer[FrontPort.Port2] = Serializer.Deserialize<ReflectometerData>(data, ref index);
                }

                // Update the calibration version to the current version after a load.
                // This will make the load upgrade the calibration with the same
                // formatted data that would be saved in a new calibration from RTFManager.
                Version = LATEST_VERSION;
            }
        }

        /// <summary>
        /// Verifies that the calibration data stored on RTF matches this calibration data.
        /// NOTE: This method executes asynchronously. Use the VerifyComplete
        /// event to determine when the method completes.
        /// </summary>
        public void Verify()
        {
			// As in Store, this check throws on the caller's thread.
			if (!m_rtf.IsOpened)
			{
				throw new InvalidOperationException("RTF must be opened to verify calibration.");
			}
			System.Threading.ThreadPool.QueueUserWorkItem(delegate (object notUsed)
			{
				Exception exception = null;
				bool result = false;
				try
				{
					Directory.CreateDirectory( AppDataPath );
					// The device copy goes to a fixed temporary name in AppDataPath and is deleted
					// after the comparison.
					FileInfo f = m_rtf.ReadCalFile(AppDataPath + Path.DirectorySeparatorChar + "tmp.rcf");
					// A fresh instance without a device, so opening the device copy does not touch
					// this calibration's fields.
					Calibration cal = new Calibration();
					cal.Open(f);
					// Compares this in-memory calibration against the device's copy using Equals,
					// which ignores the dates, version, event id and CalStandards.
					result = this.Equals(cal);
					f.Delete();
				}
				catch (Exception e)
				{
					exception = e;
				}

				// result stays false when any step threw; the exception argument tells a failure
				// apart from a mismatch.
				if( VerifyComplete != null )
				{
					VerifyComplete(this, result, exception);
				}
			});
		}
		/// <summary>
		/// Reads four bytes and decodes them with Serializer, so this width must match what
		/// Serializer.Serialize writes for a uint in Save.
		/// </summary>
		private uint ReadUInt32(Stream s)
        {
            byte[] temp = new byte[4];
            int index = 0;
            s.Read(temp, 0, 4);
            return Serializer.Deserialize<uint>(temp, ref index);
        }

        /// <summary>
        /// Writes a tab-separated text listing with CRLF line ends and overwrites an existing file.
        /// Order is receivers, phase detector, phase offset, both reflectometer ports, standards,
        /// then the three scalar corrections.
        /// </summary>
        public void Dump(string filename)
        {
            StreamWriter w = new StreamWriter(new FileStream(filename, FileMode.Create));
            w.NewLine = "\r\n";
            PriRx.Dump(w);
            RefRx.Dump(w);
            PhaseDet.Dump(w);
            PhaseOffset.Dump(w);

            w.WriteLine("Port 1");
            Reflectometer[FrontPort.Port1].Dump(w);
            w.WriteLine("Port 2");
            Reflectometer[FrontPort.Port2].Dump(w);

            CalStandards.Dump(w);

            w.WriteLine ("LO Synth Reference Oscillator PPM Correction");
            w.WriteLine (LORefOscCorrection_ppm.ToString());
            w.WriteLine ("RL Synth Reference Oscillator PPM Correction");
            w.WriteLine (RLRefOscCorrection_ppm.ToString());

            w.WriteLine ("IF Filter Offset");
            w.WriteLine (FilterOffset_kHz.ToString());

            w.Close();
        }

        /// <summary>
        /// Compares the tables and the three scalar corrections, using exact == on the doubles.
        /// Each table's Equals walks only the points present in this instance, so the comparison is
        /// one-sided.
        /// </summary>
        public bool Equals( Calibration other )
        {
            return PriRx.Equals( other.PriRx )
                && RefRx.Equals( other.RefRx )
                && PhaseDet.Equals( other.PhaseDet )
                && PhaseOffset.Equals( other.PhaseOffset )
                && Reflectometer[FrontPort.Port1].Equals( other.Reflectometer[FrontPort.Port1] )
                && Reflectometer[FrontPort.Port2].Equals( other.Reflectometer[FrontPort.Port2] )
                && LORefOscCorrection_ppm == other.LORefOscCorrection_ppm
                && RLRefOscCorrection_ppm == other.RLRefOscCorrection_ppm
                && FilterOffset_kHz == other.FilterOffset_kHz;
        }

        public event TransferCompleteEventHandler TransferComplete;
        public enum TransferMode
        {
            Load,
            Store,
        };
        /// <summary>
        /// exception is null when the transfer succeeded.
        /// </summary>
        public delegate void TransferCompleteEventHandler(object sender, TransferMode mode, Exception exception);

        public event VerifyCompleteEventHandler VerifyComplete;
        /// <summary>
        /// result is false both on a mismatch and on a failure; exception is null unless a step
        /// threw.
        /// </summary>
        public delegate void VerifyCompleteEventHandler(object sender, bool result, Exception exception);

        /// <summary>
        /// Primary receiver table for each mode: a sorted list of power levels and, for each
        /// frequency in MHz, an array of raw readings whose i-th entry belongs to the i-th power.
        /// </summary>
        public class PriRxData : ISerializable, IEquatable<PriRxData>
        {
            #region Members

            /// <summary>
            /// Maps mode to frequency in MHz to raw readings, with one slot per entry of
            /// m_powers[mode].
            /// </summary>
            private SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, double[]>> m_data = new SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, double[]>>();
            private SerializableSortedDictionary<RtfMode, SerializableList<double>> m_powers = new SerializableSortedDictionary<RtfMode, SerializableList<double>>();
            #endregion

            #region Constructors

            public PriRxData()
            {
            }

            #endregion

            #region Rx Calibration

            /// <summary>
            /// Modes are those that have a power list, even if no points were added yet; the result
            /// is a copy.
            /// </summary>
            public ReadOnlyCollection<RtfMode> Modes
            {
                get
                {
                    return new ReadOnlyCollection<RtfMode>(new List<RtfMode>(m_powers.Keys));
                }
            }

            /// <summary>
            /// Powers are sorted ascending, and any points already stored for the mode are cleared,
            /// which keeps every stored array the same length as its power list. For example,
            /// powers {0, -20, -10} become {-20, -10, 0}.
            /// </summary>
            public void SetPowers( RtfMode mode, ICollection<double> powers )
            {
                if ( !m_powers.ContainsKey( mode ) || m_powers[mode] == null )
                {
                    m_powers[mode] = new SerializableList<double>();
                }
                m_powers[mode] = new SerializableList<double>( powers );
                m_powers[mode].Sort();

                if ( m_data.ContainsKey( mode ) && m_data[mode] != null )
                {
                    m_data[mode].Clear();
                }
            }

            /// <summary>
            /// Throws ArgumentException for a mode that was never given powers.
            /// </summary>
            public ReadOnlyCollection<double> GetPowers( RtfMode mode )
            {
                if ( m_powers.ContainsKey( mode ) )
                {
                    return m_powers[mode].AsReadOnly();
                }
                throw new ArgumentException( "No receiver calibration for mode: " + mode );
            }

            /// <summary>
            /// Throws ArgumentException if no point was added for the mode, even when its powers
            /// exist.
            /// </summary>
            public ReadOnlyDictionary<double, double[]> GetPoints( RtfMode mode )
            {
                if ( m_data.ContainsKey( mode ) )
                {
                    return new ReadOnlyDictionary<double, double[]>( m_data[mode] );
                }
                throw new ArgumentException( "No receiver calibration for mode: " + mode );
            }

            /// <summary>
            /// The frequency is stored in MHz and the reading goes in the slot at the power's
            /// index; the power must equal a listed entry exactly. With powers {-20, -10, 0},
            /// AddPoint(mode, 1500, -10, 812) stores 812 at index 1 of the 1.5 MHz array.
            /// </summary>
            public void AddPoint( RtfMode mode, double frequency_kHz, double power_dBm, double rawValue )
            {
                //
                // power_dBm is really flatness - see DC7260 page 25 for details. This "flatness" value must be set by avail power calibration routine.
                // 
                if ( !m_powers.ContainsKey( mode ) || m_powers[mode] == null || !m_powers[mode].Contains( power_dBm ) )
                {
                    throw new ArgumentException( string.Format( "{0} dBm ({1}) has not been defined as a valid power for this calibration", power_dBm, mode ) );
                }

                if ( !m_data.ContainsKey( mode ) || m_data[mode] == null )
                {
                    m_data[mode] = new SerializableSortedDictionary<double, double[]>();
                }

                double freq_MHz = frequency_kHz / 1000.0;
                if ( !m_data[mode].ContainsKey( freq_MHz ) || m_data[mode][freq_MHz] == null )
                {
                    // A new frequency gets a zeroed array sized to the current power count, so
                    // slots not yet set read as 0.
                    m_data[mode][freq_MHz] = new double[m_powers[mode].Count];
                }
                m_data[mode][freq_MHz][m_powers[mode].IndexOf( power_dBm )] = rawValue;
            }

            /// <summary>
            /// Some modes are first mapped onto another mode's table. INTERMOD and COWMOD use the
            /// mode named by the device configuration's RLPriRxCal, and each SPEC_FRT high mode
            /// uses its low counterpart. Returns null when that mode has no table or the helper
            /// cannot interpolate.
            /// </summary>
            public double? GetCalibratedPower(RTF rtf, RtfMode mode, double freq_kHz, double raw)
            {
                if( mode == RtfMode.INTERMOD || mode == RtfMode.COWMOD )
                {
                    // Only this branch reads rtf, so rtf is needed only for these two modes.
                    mode = rtf.Configuration.Rx.RLPriRxCal;
                }
                else if( mode == RtfMode.SPEC_FRT_1_HIGH )
                {
                    mode = RtfMode.SPEC_FRT_1_LOW;
                }
                else if( mode == RtfMode.SPEC_FRT_2_HIGH )
                {
                    mode = RtfMode.SPEC_FRT_2_LOW;
                }

                if ( m_data == null || !m_data.ContainsKey( mode ) || !m_powers.ContainsKey(mode))
                {
                    return null;
                }
                return Calibration.GetCalibratedPower( freq_kHz / 1000.0, raw, m_powers[mode].ToArray(), m_data[mode] );
            }

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_powers, new Queue<Precision>( precision ) ) );
                precision = new[] { Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            /// <summary>
            /// Uses the precision arrays stored in the bytes, read in the same order Serialize
            /// wrote them.
            /// </summary>
            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_powers = Serializer.Deserialize<SerializableSortedDictionary<RtfMode, SerializableList<double>>>( bytes, ref index, new Queue<Precision>( precision ) );
                precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, double[]>>>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            /// <summary>
            /// True only when both a power list and at least one point exist.
            /// </summary>
            public bool IsLoaded
            {
                get
				{
					return m_powers.Count > 0 && m_data.Count > 0;
				}
            }

            /// <summary>
            /// Expects every mode with powers to also have points. Writes one line per frequency
            /// and power.
            /// </summary>
            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPrimary Receiver\nMode\tFrequency (MHz)\tPower (dBm)\tRSSI");
                foreach ( RtfMode m in m_powers.Keys )
                {
                    foreach ( double freq in m_data[m].Keys )
                    {
                        double f = freq;
                        for ( int pi = 0; pi < m_powers[m].Count; pi++ )
                        {
                            s.WriteLine("{0}\t{1}\t{2}\t{3}", m, f, m_powers[m][pi], m_data[m][f][pi]);
                        }
                    }
                }
            }

            #endregion

            #region IEquatable

            /// <summary>
            /// Walks only this instance's modes and frequencies, so points that exist only in other
            /// go unseen. If other lacks a mode present here, GetPoints or GetPowers throws
            /// ArgumentException instead of returning false.
            /// </summary>
            public bool Equals( PriRxData other)
            {
                foreach ( RtfMode m in m_powers.Keys )
                {
                    ReadOnlyDictionary<double, double[]> otherData = other.GetPoints( m );
                    ReadOnlyCollection<double> otherPowers = other.GetPowers( m );
                    foreach ( double freq in m_data[m].Keys )
                    {
                        double f = freq;
                        if ( !otherData.ContainsKey( f ) || m_powers[m].Count != otherPowers.Count )
                        {
                            return false;
                        }
                        for ( int pi = 0; pi < m_powers[m].Count; pi++ )
                        {
                            if ( m_powers[m][pi] != otherPowers[pi] || m_data[m][f][pi] != otherData[f][pi] )
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Reference receiver table: like PriRxData but without modes, holding one sorted power
        /// list and one reading array per frequency.
        /// </summary>
        public class RefRxData : ISerializable, IEquatable<RefRxData>
        {
            #region Members

            private SerializableSortedDictionary<double, double[]> m_data = new SerializableSortedDictionary<double, double[]>();
            private SerializableList<double> m_powers = new SerializableList<double>();
            #endregion

            #region Constructors

            public RefRxData()
            {
            }

            #endregion

            #region Rx Calibration

            /// <summary>
            /// Sorts the powers and drops all points, keeping every array the same length as the
            /// power list.
            /// </summary>
            public void SetPowers( ICollection<double> powers )
            {
                m_powers = new SerializableList<double>( powers );
                m_powers.Sort();
                m_data.Clear();
            }

            public ReadOnlyCollection<double> GetPowers()
            {
                return m_powers.AsReadOnly();
            }

            public ReadOnlyDictionary<double, double[]> GetPoints()
            {
                return new ReadOnlyDictionary<double, double[]>( m_data );
            }

            /// <summary>
            /// With powers {-30, -20}, a reading for -20 dBm at 50000 kHz goes in slot 1 of the 50
            /// MHz array. An unlisted power throws ArgumentException.
            /// </summary>
            public void AddPoint( double frequency_kHz, double power_dBm, double rawValue )
            {
                if ( !m_powers.Contains( power_dBm ) )
                {
                    throw new ArgumentException( string.Format( "{0} dBm has not been defined as a valid power for this calibration", power_dBm ) );
                }
                double freq_MHz = frequency_kHz / 1000.0;
                if ( !m_data.ContainsKey( freq_MHz ) || m_data[freq_MHz] == null )
                {
                    m_data[freq_MHz] = new double[m_powers.Count];
                }
                m_data[freq_MHz][m_powers.IndexOf( power_dBm )] = rawValue;
            }

            /// <summary>
            /// Returns null when no points exist or the reading cannot be interpolated by the
            /// shared helper.
            /// </summary>
            public double? GetCalibratedPower( double freq_kHz, double raw )
            {
                return Calibration.GetCalibratedPower( freq_kHz / 1000.0, raw, m_powers.ToArray(), m_data );
            }

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_powers, new Queue<Precision>( precision ) ) );
                precision = new[] { Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_powers = Serializer.Deserialize<SerializableList<double>>( bytes, ref index, new Queue<Precision>( precision ) );
                precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double[]>>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            /// <summary>
            /// True only when both powers and points exist.
            /// </summary>
            public bool IsLoaded
            {
                get
				{
                    return m_powers.Count > 0 && m_data.Count > 0;
				}
            }

            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nReference Receiver\nFrequency (MHz)\tPower (dBm)\tRSSI");
                foreach ( double freq in m_data.Keys )
                {
                    double f = freq;
                    for ( int pi = 0; pi < m_powers.Count; pi++ )
                    {
                        s.WriteLine("{0}\t{1}\t{2}", f, m_powers[pi], m_data[f][pi]);
                    }
                }
            }

            #endregion

            #region IEquatable

            /// <summary>
            /// Same one-sided walk as PriRxData.Equals: only frequencies held here are compared,
            /// using exact double equality.
            /// </summary>
            public bool Equals( RefRxData other)
            {
                ReadOnlyDictionary<double, double[]> otherData = other.GetPoints();
                ReadOnlyCollection<double> otherPowers = other.GetPowers();
                foreach ( double freq in m_data.Keys )
                {
                    double f = freq;
                    if ( !otherData.ContainsKey( f ) || m_powers.Count != otherPowers.Count )
                    {
                        return false;
                    }
                    for ( int pi = 0; pi < m_powers.Count; pi++ )
                    {
                        if ( m_powers[pi] != otherPowers[pi] || m_data[f][pi] != otherData[f][pi] )
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Phase detector curve that maps a known phase in degrees to a raw reading, kept sorted by
        /// phase.
        /// </summary>
        public class PhaseDetectorData : ISerializable, IEquatable<PhaseDetectorData>
        {
            #region Members

            private SerializableSortedDictionary<double, double> m_data = new SerializableSortedDictionary<double, double>();
            #endregion

            #region Constructors

            public PhaseDetectorData()
            {
            }

            #endregion

            #region Phase Cal

            /// <summary>
            /// A repeated phase replaces the earlier reading.
            /// </summary>
            public void AddPoint( double phase_deg, double rawValue )
            {
                m_data[phase_deg] = rawValue;
            }

            /// <summary>
            /// Inverse lookup: the raw reading is interpolated against the stored readings, taken
            /// in phase order, to get a phase, which is then passed through Maths.ReducePhase. The
            /// search expects the readings to ascend with phase. With points 0° -&gt; 100 and 90°
            /// -&gt; 300, a raw value of 200 gives 45 before ReducePhase. Returns null when the
            /// curve is empty, or holds one point that the reading does not match exactly.
            /// </summary>
            public double? GetCalibratedPhase_deg( double rawValue )
            {
				List<double> keys = new List<double>(m_data.Keys);
				List<double> values = new List<double>(m_data.Values);
				double? value = Calibration.LinearInterpolate(rawValue, values.ToArray(), keys.ToArray());
                if (value != null)
                {
                    value = Gardezo.Platform.Maths.ReducePhase(value.Value);
                }
                return value;
            }

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double>>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            public ReadOnlyDictionary<double, double> GetPoints()
            {
                return new ReadOnlyDictionary<double, double>( m_data );
            }

            public void ClearPoints()
            {
                m_data.Clear();
            }

            public bool IsLoaded
            {
                get
				{
					return m_data.Count > 0;
				}
            }

            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPhase Detector\nPhase (deg)\tRaw Value");
                foreach ( double phase in m_data.Keys )
                {
                    s.WriteLine("{0}\t{1}", phase, m_data[phase]);
                }
            }

            #endregion

            #region IEquatable

            /// <summary>
            /// Checks only the phases held here, so extra phases in other do not make the result
            /// false.
            /// </summary>
            public bool Equals( PhaseDetectorData other)
            {
                ReadOnlyDictionary<double, double> otherData = other.GetPoints();
                foreach ( double phase in m_data.Keys )
                {
                    if ( !otherData.ContainsKey( phase ) ||
                        m_data[phase] != otherData[phase] )
                    {
                        return false;
                    }
                }
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Reflectometer constants A, B and C, each kept per mode and per frequency in MHz as
        /// complex numbers.
        /// </summary>
        public class ReflectometerData : ISerializable, IEquatable<ReflectometerData>
        {
            /// <summary>
            /// The numeric values index m_data, so they must stay 0, 1 and 2 in this order.
            /// </summary>
            public enum Constant : byte { A, B, C };

            #region Members

            /// <summary>
            /// One dictionary per Constant, indexed by the Constant's numeric value.
            /// </summary>
            private SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, ComplexNumber>>[] m_data;
            #endregion

            #region Constructors

            public ReflectometerData()
            {
                m_data = new SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, ComplexNumber>>[Enum.GetValues( typeof( Constant ) ).Length];
                for ( int i = 0; i < m_data.Length; i++ )
                {
                    m_data[i] = new SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, ComplexNumber>>();
                }
            }

            #endregion

            #region Reflectometer Cal

            /// <summary>
            /// Empties every constant's table but keeps the array and its three dictionaries.
            /// </summary>
            public void Clear()
            {
                if ( m_data != null )
                {
                    for ( int i = 0; i < m_data.Length; i++ )
                    {
                        m_data[i].Clear();
                    }
                }
            }

            /// <summary>
            /// The frequency is converted to MHz; a repeated mode and frequency replaces the
            /// earlier value.
            /// </summary>
            public void AddPoint( RtfMode path, double freq_kHz, Constant c, ComplexNumber n )
            {
                int ci = (byte)c;
                double freq_MHz = freq_kHz / 1000.0;
                if ( !m_data[ci].ContainsKey( path ) || m_data[ci][path] == null )
                {
                    m_data[ci][path] = new SerializableSortedDictionary<double, ComplexNumber>();
                }
                m_data[ci][path][freq_MHz] = n;
            }

            public ReflectionCoefficient GetReflectionCoefficient( double freq_kHz, double primPwr_dBm, double refPwr_dBm, double Phase_deg, RtfMode mode )
            {
                return new ReflectionCoefficient( GetComplexValue( freq_kHz, primPwr_dBm, refPwr_dBm, Phase_deg, mode ) );
            }

            /// <summary>
            /// Forms E from the power difference in dB and the phase, interpolates A, B and C for
            /// the mode at this frequency, and returns (E - A) / (B - C·E). Throws if the frequency
            /// lies outside any constant's calibrated range.
            /// </summary>
            public ComplexNumber GetComplexValue( double freq_kHz, double primPwr_dBm, double refPwr_dBm, double Phase_deg, RtfMode mode )
            {
                var E = Maths.SpectralAnalysis.EstimatorUtils.ToComplexRL( (primPwr_dBm - refPwr_dBm), Phase_deg );

                var A = GetPoint( mode, freq_kHz, Constant.A );
                var B = GetPoint( mode, freq_kHz, Constant.B );
                var C = GetPoint( mode, freq_kHz, Constant.C );
                return ( E - A ) / ( B - C * E );
            }

            /// <summary>
            /// Interpolates only between stored frequencies; a value outside the first and last key
            /// throws. For example, with keys 1 and 10 MHz, freq_kHz 12000 becomes 12 MHz and
            /// throws. An empty table for the path throws at keys[0].
            /// </summary>
            public ComplexNumber GetPoint( RtfMode path, double freq_kHz, Constant c )
            {
                double freq_MHz = freq_kHz / 1000.0;
                var keys = new List<double> ( m_data[(byte)c][path].Keys );
                if ( freq_MHz < keys[0] || freq_MHz > keys[keys.Count - 1] )
                {
                    throw new ArgumentOutOfRangeException( "Frequency", freq_kHz, "Cannot extrapolate reflectometer calibration. " + freq_kHz + " kHz is outside of calibrated range." );
                }
                var values = new List<ComplexNumber>( m_data[(byte)c][path].Values );
                return ComplexMath.Interpolate( freq_MHz, keys, values );
            }

			/// <summary>
			/// Returns null, rather than throwing, when the constant or mode has no table.
			/// </summary>
			public ReadOnlyDictionary<double, ComplexNumber> GetPoints( Constant c, RtfMode m )
			{
				int ci = (int)c;
				if( m_data != null && m_data.Length > ci && m_data[ci] != null && m_data[ci].ContainsKey( m ) )
				{
					return new ReadOnlyDictionary<double, ComplexNumber>( m_data[ci][m] );
				}
				return null;
			}

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs, Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<RtfMode, SerializableSortedDictionary<double, ComplexNumber>>[]>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            /// <summary>
            /// True only when all three constants have at least one mode.
            /// </summary>
            public bool IsLoaded
            {
                get
				{
                    bool result = m_data != null;
                    foreach ( Constant c in Enum.GetValues( typeof( Constant ) ) )
                    {
                        result = result && m_data[(int)c] != null && m_data[(int)c].Count > 0;
                    }
					return result;
				}
            }

            /// <summary>
            /// Writes one section per constant and mode, with each complex value on a line as real
            /// and imaginary parts.
            /// </summary>
            internal void Dump(StreamWriter s)
            {
                foreach ( Constant c in Enum.GetValues( typeof( Constant ) ) )
                {
                    foreach ( RtfMode m in m_data[(byte)c].Keys )
                    {
                        s.WriteLine( "\nReflectometer OSL Path {0} {1}\nFreq (MHz)\tReal\tImag", m, c );
                        foreach ( double freq in m_data[(byte)c][m].Keys )
                        {
                            ComplexNumber n = m_data[(byte)c][m][freq];
                            s.WriteLine( "{0}\t{1} {2}i", freq, n.Real, n.Imag );
                        }
                    }
                }
            }

            #endregion

            #region IEquatable

            /// <summary>
            /// Walks only this instance's constants, modes and frequencies, comparing the complex
            /// values with !=.
            /// </summary>
            public bool Equals( ReflectometerData other)
            {
                foreach ( Constant c in Enum.GetValues( typeof( Constant ) ) )
                {
                    foreach ( RtfMode m in m_data[(byte)c].Keys )
                    {
                        ReadOnlyDictionary<double, ComplexNumber> otherData = other.GetPoints( c, m );
                        foreach ( double freq in m_data[(byte)c][m].Keys )
                        {
                            if ( !otherData.ContainsKey( freq ) || m_data[(byte)c][m][freq] != otherData[freq] )
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Complex data for three calibration standards, keyed by frequency in MHz. It is dumped,
        /// but it is not written by Save, read by Open or compared by Calibration.Equals.
        /// </summary>
        public class CalStandardsData : ISerializable, IEquatable<CalStandardsData>
        {
            /// <summary>
            /// The numeric values index m_data, as Constant does above.
            /// </summary>
            public enum Standard : byte { Standard_1, Standard_2, Standard_3 };

			#region Members

			private SerializableSortedDictionary<double, ComplexNumber>[] m_data;
            #endregion

            #region Constructors

            public CalStandardsData()
            {
                m_data = new SerializableSortedDictionary<double, ComplexNumber>[Enum.GetValues( typeof( Standard ) ).Length];
                for ( int i = 0; i < m_data.Length; i++ )
                {
                    m_data[i] = new SerializableSortedDictionary<double, ComplexNumber>();
                }
            }

            #endregion

            #region CalStandards

            /// <summary>
            /// Replaces the standard's table with rows from a tab-separated text file of frequency,
            /// real part and imaginary part, parsed with the invariant culture. The frequency
            /// column is multiplied by 1000 and AddPoint divides by 1000, so a row "2.5, 0.1, -0.2"
            /// (tab-separated) stores 0.1-0.2i at key 2.5. Every line needs three columns; a short
            /// or blank line throws.
            /// </summary>
            public void LoadFromFile( Standard std, string fileName )
            {
                StreamReader file = new StreamReader(new FileStream(fileName, FileMode.Open));
                m_data[(byte)std] = new SerializableSortedDictionary<double, ComplexNumber>();
                string line;
                while ( ( line = file.ReadLine() ) != null )
                {
                    string[] column = line.Split( '\t' );
                    double freq = Convert.ToDouble( column[0], CultureInfo.InvariantCulture );
                    double real = Convert.ToDouble( column[1], CultureInfo.InvariantCulture );
                    double imag = Convert.ToDouble( column[2], CultureInfo.InvariantCulture );
                    AddPoint( freq * 1000.0, std, new ComplexNumber( real, imag ) );
                }
                file.Close();
            }

            public void AddPoint( double freq_kHz, Standard standard, ComplexNumber n )
            {
                int ci = (byte)standard;
                double freq_MHz = freq_kHz / 1000.0;
                m_data[ci][freq_MHz] = n;
            }

            /// <summary>
            /// Same rule as ReflectometerData.GetPoint: it interpolates inside the stored range and
            /// throws outside it or when the table is empty.
            /// </summary>
            public ComplexNumber GetPoint( double freq_kHz, Standard s )
            {
                double freq_MHz = freq_kHz / 1000.0;
                var keys = new List<double> ( m_data[(byte)s].Keys );
                if ( freq_MHz < keys[0] || freq_MHz > keys[keys.Count - 1] )
                {
                    throw new ArgumentOutOfRangeException( "Frequency", freq_kHz, "Cannot extrapolate calibration standards data. " + freq_kHz + " kHz is outside of calibrated range." );
                }
                var values = new List<ComplexNumber>( m_data[(byte)s].Values );
                return ComplexMath.Interpolate( freq_MHz, keys, values );
            }

			/// <summary>
			/// Returns null only when the array is missing or too short; a standard with no points
			/// gives an empty view.
			/// </summary>
			public ReadOnlyDictionary<double, ComplexNumber> GetPoints( Standard s )
			{
				if(m_data != null && m_data.Length > (int)s)
				{
					return new ReadOnlyDictionary<double, ComplexNumber>( m_data[(byte)s] );
				}
				return null;
			}

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs, Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, ComplexNumber>[]>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            /// <summary>
            /// True only when every standard has at least one point.
            /// </summary>
            public bool IsLoaded
            {
                get
				{
					bool result = m_data != null;
                    foreach ( Standard s in Enum.GetValues( typeof( Standard ) ) )
                    {
                        result = result && m_data[(int)s] != null && m_data[(int)s].Count > 0;
                    }
                    return result;
				}
            }

            internal void Dump(StreamWriter s)
            {
                foreach ( Standard standard in Enum.GetValues( typeof( Standard ) ) )
                {
                    s.WriteLine( "\nCal Standard {0}\nFreq (MHz)\tReal\tImag", standard );
                    foreach ( double freq in m_data[(byte)standard].Keys )
                    {
                        ComplexNumber n = m_data[(byte)standard][freq];
                        s.WriteLine( "{0}\t{1} {2}i", freq, n.Real, n.Imag );
                    }
                }
            }

            #endregion

            #region IEquatable

            /// <summary>
            /// One-sided: only the frequencies held here are compared, so extra points in other are
            /// ignored.
            /// </summary>
            public bool Equals( CalStandardsData other)
            {
                foreach ( Standard std in Enum.GetValues( typeof( Standard ) ) )
                {
                    ReadOnlyDictionary<double, ComplexNumber> otherData = other.GetPoints( std );
                    foreach ( double freq in m_data[(byte)std].Keys )
                    {
                        if ( !otherData.ContainsKey( freq ) || m_data[(byte)std][freq] != otherData[freq] )
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Phase offset curve that maps frequency in MHz to an offset in degrees.
        /// </summary>
        public class PhaseOffsetData : ISerializable, IEquatable<PhaseOffsetData>
        {
            #region Members

            private SerializableSortedDictionary<double, double> m_data = new SerializableSortedDictionary<double, double>();
            #endregion

            #region Constructors

            public PhaseOffsetData()
            {
            }

            #endregion

            #region Phase Offset

            public void AddPoint( double frequency_kHz, double phaseOffset_deg )
            {
                m_data[frequency_kHz / 1000.0] = phaseOffset_deg;
            }

            /// <summary>
            /// Interpolates between frequencies. Outside the range it extends a line through the
            /// first or last points, spanning up to five of them (see LinearInterpolate). Returns
            /// null when the curve is empty, or holds one point that the frequency does not match
            /// exactly.
            /// </summary>
            public double? GetPhaseOffset_deg( double frequency_kHz )
            {
                double freq_MHz = frequency_kHz / 1000.0;
				List<double> keys = new List<double>(m_data.Keys);
				List<double> values = new List<double>(m_data.Values);
                return Calibration.LinearInterpolate( freq_MHz, keys.ToArray(), values.ToArray() );
            }

            #endregion

            #region Serializer.ISerializable Support

            /// <summary>
            /// Mirrors Deserialize: each member is preceded by the precision array it is written with.
            /// </summary>
            public byte[] Serialize( Queue<Precision> precisions )
            {
                var result = new List<byte>();
                var precision = new[] { Precision.AsIs, Precision.AsIs };
                result.AddRange( Serializer.Serialize( precision ) );
                result.AddRange( Serializer.Serialize( m_data, new Queue<Precision>( precision ) ) );
                return result.ToArray();
            }

            public void Deserialize( byte[] bytes, ref int index, Queue<Precision> precisions, int version )
            {
                var precision = Serializer.Deserialize<Precision[]>( bytes, ref index );
                m_data = Serializer.Deserialize<SerializableSortedDictionary<double, double>>( bytes, ref index, new Queue<Precision>( precision ) );
            }

            public ReadOnlyDictionary<double, double> GetPoints()
            {
                return new ReadOnlyDictionary<double, double>( m_data );
            }

            public void ClearPoints()
            {
                m_data.Clear();
            }

            public bool IsLoaded
            {
                get
				{
					return m_data.Count > 0;
				}
            }

            internal void Dump(StreamWriter s)
            {
                s.WriteLine("\nPhase Offset\nFrequency (MHz)\tPhase Offset (deg)");
                foreach ( double freq in m_data.Keys )
                {
                    s.WriteLine("{0}\t{1}", freq, m_data[freq]);
                }
            }

            #endregion

            #region IEquatable

            public bool Equals( PhaseOffsetData other)
            {
                ReadOnlyDictionary<double, double> otherData = other.GetPoints();
                foreach ( double freq in m_data.Keys )
                {
                    if ( !otherData.ContainsKey( freq ) ||
                        m_data[freq] != otherData[freq] )
                    {
                        return false;
                    }
                }
                return true;
            }

            #endregion

        }

        #region Interpolation and Misc.

        /// <summary>
        /// Two-stage lookup. At the two stored frequencies around freq_MHz, the raw reading is
        /// turned into a power with LinearInterpolate over that frequency's readings. The two
        /// powers are then interpolated linearly in frequency. Outside the frequency range the
        /// first or last pair is extended, and with a single frequency only an exact match returns
        /// a value.
        /// </summary>
        private static double? GetCalibratedPower( double freq_MHz, double raw, double[] powers, SerializableSortedDictionary<double, double[]> data )
        {
			var freqKeys = new List<double>(data.Keys);
            if ( freqKeys.Count == 0 )
            {
                return null;
            }
            if ( freqKeys.Count == 1 )
            {
                if ( freqKeys[0] != freq_MHz )
                {
                    return null;
                }

                return LinearInterpolate( raw, data[freq_MHz], powers );
            }

            // The loop stops at the first key above freq_MHz but never passes the last index, so
            // low and high are always neighbouring keys. With keys 100, 200, 300 and freq 250, the
            // loop ends at i=2, giving 200 and 300. Powers of -10 and -12 there yield -10 +
            // (-2/100)*50 = -11. For freq 50 the pair is 100 and 200; for 400 it is 200 and 300.
            int i = 1;
            for ( ; i < freqKeys.Count - 1; i++ )
            {
                if ( freqKeys[i] > freq_MHz )
                {
                    break;
                }
            }
            var low = freqKeys[i - 1];
            var high = freqKeys[i];
            double? p_low = LinearInterpolate( raw, data[low], powers );
            double? p_high = LinearInterpolate( raw, data[high], powers );
            // A failure at either frequency makes the whole result null.
            if ( p_low == null || p_high == null )
            {
                return null;
            }

            return p_low + ( ( p_high - p_low ) / ( high - low ) * ( freq_MHz - low ) );
        }

        /// <summary>
        /// Maps raw through the curve inVals -&gt; outVals, and the search below expects inVals to
        /// ascend. Returns null when the lengths differ or are zero; with a single point, it
        /// returns that point's output only on an exact match.
        /// </summary>
        private static double? LinearInterpolate( double raw, double[] inVals, double[] outVals )
        {
            if ( outVals.Length != inVals.Length || inVals.Length == 0 )
            {
                return null;
            }
            if ( inVals.Length == 1 )
            {
                return inVals[0] == raw ? (double?)outVals[0] : null;
            }

            int low;
            int high;
            // Below the first input, the line from point 0 to point min(n-1, 4) is extended, which
            // spreads the slope over up to five points. With inVals {10,20,30}, outVals {-10,0,10}
            // and raw 5, low is 0 and high is 2, so the result is -10 + 20/20*(5-10) = -15.
            if ( raw <= inVals[0] )
            {
                low = 0;
                high = Math.Min( inVals.Length - 1, 4 );
            }
            else if ( raw >= inVals[inVals.Length - 1] )
            {
                // Above the last input, the mirror rule uses points max(0, n-5) through n-1.
                low = Math.Max( 0, inVals.Length - 5 );
                high = inVals.Length - 1;
            }
            else
            {
                // Here raw lies strictly inside the range, so the loop always breaks at the first
                // input above it. With inVals {10,20,30}, outVals {-10,0,10} and raw 25, i is 2,
                // so low is 1, high is 2 and the result is 0 + 10/10*5 = 5. A raw value of exactly
                // 20 also gives i=2 and returns outVals[1].
                int i = 1;
                for ( ; i < inVals.Length; i++ )
                {
                    if ( raw < inVals[i] )
                    {
                        break;
                    }
                }
                low = i - 1;
                high = i;
            }

            double deltaRaw = inVals[high] - inVals[low];
            // Equal inputs at both ends would divide by zero, so the upper output is returned;
            // with inVals {5,5}, any raw value gives outVals[1].
            if ( deltaRaw == 0 )
            {
                return outVals[high];
            }

            double lowOut = outVals[low];
            double highOut = outVals[high];
            return lowOut + ( ( highOut - lowOut ) / deltaRaw * ( raw - inVals[low] ) );
        }

        #endregion
    }
}
