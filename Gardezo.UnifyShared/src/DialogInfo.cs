/*
 * Holds a dialog's window state, position, size and free-form string extras, and converts them to
 * and from a Json.NET JObject. FromJToken reads the keys "state", "x", "y", "width", "height" and
 * an optional "extras", and ToJObject writes the same keys, so an object written by one can be
 * read back by the other.
 */
using System.Collections.Generic;
using Gardezo.UnifyShared.Data;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyShared
{
    public class DialogInfo
    {
        public enum DialogState
        {
            Closed,
            Normal,
            Maximized
        }

        /// <summary>
        /// Extras starts as an empty list, so code that never assigns it can add to it without a
        /// null check.
        /// </summary>
        public DialogInfo()
        {
            Extras = new List<string>();
        }

        public DialogState State
        {
            get;
            set;
        }
        public double X
        {
            get;
            set;
        }
        public double Y
        {
            get;
            set;
        }
        public double Width
        {
            get;
            set;
        }
        public double Height
        {
            get;
            set;
        }

        // Any other extra information.
        public List<string> Extras
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null instead of throwing when the token is null or is not a JSON object, such as
        /// an array or a plain value.
        /// </summary>
        public static DialogInfo FromJToken(JToken token)
        {
            var jObject = token as JObject;
            if( jObject == null ) {
                return null;
            }

            var dialogInfo = new DialogInfo
                {
                    State = jObject["state"].ToEnum<DialogState>(),
                    X = (double) jObject["x"],
                    Y = (double) jObject["y"],
                    Width = (double) jObject["width"],
                    Height = (double) jObject["height"]
                };

            JToken extras;
            // The extras key is optional. When it is absent, the empty list from the constructor
            // stays in place. When it is present, each of its child values is read as a string
            // into a new list.
            if ( jObject.TryGetValue("extras", out extras) ) {
                dialogInfo.Extras = new List<string>(extras.Values<string>());
            }

            return dialogInfo;
        }
    }

    public static class DialogInfoExtensions
    {
        public static JObject ToJObject(this DialogInfo info)
        {
            // A null info maps to null, which mirrors FromJToken returning null for a non-object
            // token.
            return info == null
                       ? null
                       : new JObject(
                           new JProperty("state", info.State),
                           new JProperty("x", info.X),
                           new JProperty("y", info.Y),
                           new JProperty("width", info.Width),
                           new JProperty("height", info.Height),
                           new JProperty("extras", info.Extras));
        }
    }
}
