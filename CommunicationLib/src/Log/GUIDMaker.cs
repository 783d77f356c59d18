/*
 * Static helpers that build a timestamped id string, create GUIDs, and parse GUIDs, reporting
 * failure as Guid.Empty or false instead of throwing.
 */
using System;

namespace CommunicationLib.Log
{
    public abstract class GUIDMaker
    {
        public static string DateMaker(string id)
        {
            return (DateTime.UtcNow.ToString("yyyyMMddxHHmmssff") + "_" + id);
        }
        public static Guid make()
        {
            return Guid.NewGuid();
        }
        public static Guid parse(string code)
        {

            try
            {
                return Guid.Parse(code);
            }
            catch
            {
                return Guid.Empty;
            }
        }
        /// <summary>
        /// True only when code is longer than 36 characters and its first 36 parse as a GUID; an
        /// exact 36-character GUID, null or bad text gives false.
        /// </summary>
        public static bool parseInString(string code)
        {
            try
            {
                if (code.Length >36)
                {
                    code = code.Substring(0, 36);
                    Guid.Parse(code);
                    return true;
                }

            }
            catch
            {

            }
            return false;
        }
    }
}
