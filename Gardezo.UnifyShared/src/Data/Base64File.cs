/*
 * Holds raw bytes with an optional file type and extension, and converts them to and from base64
 * text, either bare or as a "data:type/ext;base64," string. Encode adds that prefix when either
 * part is set. Decode recognises the prefix with a regex, and otherwise decodes the whole string
 * as bare base64.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Gardezo.UnifyShared.Data {
	public class Base64File {

		public readonly string FileType;
		public readonly string FileExtension;
		public readonly byte[] Data;

		public Base64File(byte[] data) {
			Data = data;
		}

		public Base64File(string fileType, string fileExtension, byte[] data) {
			FileType = fileType;
			FileExtension = fileExtension;
			Data = data;
		}

		public string Encode() {
			var fileType = FileType ?? "";
			// Remove extra '.' in the extension.
			var fileExtension = FileExtension ?? "";
			if(fileExtension.StartsWith(".")) {
				fileExtension = fileExtension.Substring(1);
			}
			var base64 = Convert.ToBase64String(Data ?? new byte[0]);
			// For example, type "image" and extension ".png" give "data:image/png;base64,...".
			return string.IsNullOrEmpty(fileType) && string.IsNullOrEmpty(fileExtension) ? base64 : $"data:{fileType}/{fileExtension};base64,{base64}";
		}

		public static Base64File Decode(string data) {
			var match = Regex.Matches(
				data,
				@"^data:(\w*)/(\w*);base64,(.*)$");
			if(match.Count == 0) {
				return new Base64File(Convert.FromBase64String(data));
			} else {
				var matchedStrings = new List<string>();
				foreach(Group group in match[0].Groups) {
					matchedStrings.Add(group.Value);
				}
				// Group 0 is the whole match, so indices 1 to 3 are the captures; the dot is put
				// back so that ".png" survives a round trip.
				return new Base64File(matchedStrings[1], "." + matchedStrings[2], Convert.FromBase64String(matchedStrings[3]));
			}
		}
	}
}
