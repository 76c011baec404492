/*
 * Exception for Touchstone file handling that carries a category code and puts a fixed description
 * of that category in front of the caller's message. Every constructor chains into the
 * four-argument one, which passes message and inner exception to the base class and stores the
 * category. The Message override then joins the fixed text and the supplied detail.
 */
using System;
using System.Collections.Generic;

namespace Mirotix.Platform.Calibration
{
  public class TouchstoneFileException : Exception
  {
    public enum ExceptionType
    {
      Unknown,
      InvalidExtension,
      UnsupportedNumPorts,
      ReadFailure,
      CorruptHeader,
      InvalidOption,
      InvalidResistance,
      InvalidDataFormat
    }

    /// <summary>
    /// Fixed text for each category. Every enum member has an entry, so the base-message fallback
    /// in Message is reached only for a value cast from an integer outside the enum.
    /// </summary>
    private static readonly Dictionary<ExceptionType, string> MESSAGES = new Dictionary<ExceptionType, string>()
    {
      { ExceptionType.Unknown,              "Unknown exception" },
      { ExceptionType.InvalidExtension,     "Invalid filename extension" },
      { ExceptionType.UnsupportedNumPorts,  "Unsupported number of ports" },
      { ExceptionType.ReadFailure,          "Read failure" },
      { ExceptionType.CorruptHeader,        "Corrupt header information" },
      { ExceptionType.InvalidOption,        "Invalid option" },
      { ExceptionType.InvalidResistance,    "Invalid resistance value" },
      { ExceptionType.InvalidDataFormat,    "Invalid data format" }
    };

    public TouchstoneFileException(ExceptionType type)
      : this(type, null, null) { }

    public TouchstoneFileException(ExceptionType type, Exception innerException)
      : this(type, null, innerException) { }

    public TouchstoneFileException(ExceptionType type, string message)
      : this(type, message, null) { }

    public TouchstoneFileException(ExceptionType type, string message, Exception innerException)
      : base(message, innerException) { Type = type; }

    /// <summary>
    /// The setter is protected, so only this class and derived classes can change the category
    /// after construction.
    /// </summary>
    public ExceptionType Type { get; protected set; }

    public override string Message
    {
      get
      {
        if (MESSAGES.ContainsKey(Type))
        {
          if (string.IsNullOrEmpty(base.Message))
            return MESSAGES[Type];
          else
            return string.Format("{0}: {1}", MESSAGES[Type], base.Message);
        }
        else
          return base.Message;
      }
    }
  }
}
