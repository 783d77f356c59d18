/*
 * Splits a byte stream that arrives in chunks into packets framed by start and end markers.
 * getPacks joins the chunks with ListToArr, finds the marker positions with Locate, and pairs them
 * through getPackindex and CorrectEnd. It then copies each packet out and replaces the caller's
 * ref list with only the leftover bytes, so the same variable can be passed again with new chunks
 * appended. LocateByte separately cuts an array around a marker found within a 50-byte window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommunicationLibNF.ByteSpreater
{
    public class Spreate
    {
        /// <summary>
        /// Each packet runs from its start position up to, but not including, the end marker; with
        /// decides whether the start marker is kept. Example: with start AA, end BB, with true and
        /// buffer AA 01 BB AA 02, the result is one packet AA 01, and Source is left holding AA 02.
        /// </summary>
        public static List<byte[]> getPacks(ref List<byte[]> Source, byte[] start, byte[] end, bool with = true)
        {

            List<byte[]> results = new List<byte[]>();

            if (Source.Count > 0 && start.Length != 0 && end.Length != 0)
            {

                byte[] buffer = ListToArr(Source);
                if (buffer.Length != 0)
                {
                    int[] starts = Locate(buffer, start, with);

                    if (starts.Length != 0)
                    {
                        // Ends point at the end marker's first byte, so the marker never lands in
                        // a packet.
                        int[] ends = Locate(buffer, end, true);
                        List<StartEndPack> packindex = getPackindex(starts, ends);
                        foreach (StartEndPack i in packindex)
                        {

                            byte[] pack = new byte[i.End - i.Start];
                            Array.Copy(buffer, i.Start, pack, 0, pack.Length);
                            results.Add(pack);
                        }
                        // When no end is found, Source is left untouched, so the partial bytes
                        // keep accumulating.
                        if (ends.Length != 0)
                        {
                            Source = new List<byte[]>();
                            int endb = ends[ends.Length - 1];
                            if (with) endb += end.Length;
                            List<int> startsAfter = starts.Where(m => m > endb).ToList();
                            // When two or more starts lie after endb, the kept tail begins at the
                            // second-to-last of them.
                            if (startsAfter.Count > 1) endb = startsAfter[startsAfter.Count - 2];

                            // The bytes after the last end are kept: the beginning of a packet
                            // whose rest comes with the next call.
                            if (endb < buffer.Length - 1)
                            {
                                // Only reached when at least two bytes follow endb; otherwise
                                // Source stays as the new empty list.
                                byte[] tail = new byte[buffer.Length - endb];
                                Array.Copy(buffer, endb, tail, 0, tail.Length);
                                Source.Add(tail);
                            }
                        }

                    }
                }

            }

            return results;

        }
        /// <summary>
        /// Pairs each corrected end with the nearest earlier start; an end with no earlier start
        /// yields no packet.
        /// </summary>
        private static List<StartEndPack> getPackindex(int[] starts, int[] ends)
        {
            List<StartEndPack> results = new List<StartEndPack>();
            ends = CorrectEnd(starts, ends);
            for (int i = 0; i < ends.Length; i++)
            {
                List<int> min = starts.Where(m => m < ends[i]).ToList();
                if (min.Count > 0)
                {
                    StartEndPack startend = new StartEndPack
                    {
                        Start = min[min.Count - 1],
                        End = ends[i]
                    };
                    results.Add(startend);
                }
            }

            return results;
        }
        /// <summary>
        /// Keeps the ends whose position plus one equals the next start, then adds the last end.
        /// Example: starts [0,3] and ends [2,5] give [2,5].
        /// </summary>
        private static int[] CorrectEnd(int[] starts, int[] ends)
        {
            List<int> result = new List<int>();
            if (ends.Length != 0)
            {
                if (starts.Length > 1)
                {
                    for (int i = 0; i < starts.Length; i++)
                        if (starts.Length > i + 1)
                        {
                            for (int j = 0; j < ends.Length; j++)
                            {
                                if (ends[j] + 1 == starts[i + 1])
                                {
                                    result.Add(ends[j]);
                                    break;
                                }
                            }
                        }
                }
                int last = ends[ends.Length - 1];
                if (!result.Contains(last))
                    result.Add(last);
            }

            return result.ToArray();

        }
        private static byte[] ListToArr(List<byte[]> Source)
        {
            int count = Source.Sum(m => m.Length);
            byte[] buffer = new byte[count];

            for (int i = 0, j = 0; j < Source.Count; j++)
            {
                Array.Copy(Source[j], 0, buffer, i, Source[j].Length);
                i += Source[j].Length;
            }

            return buffer;
        }

        /// <summary>
        /// Finds every match, overlapping ones included; with=false moves each position past the
        /// candidate.
        /// </summary>
        private static int[] Locate(byte[] self, byte[] candidate, bool with = true)
        {
            if (IsEmptyLocate(self, candidate))
                return new int[0];

            var list = new List<int>();
            var fixpos = with ? 0 : candidate.Length;
            for (int i = 0; i < self.Length; i++)
            {
                if (!IsMatch(self, i, candidate))
                    continue;

                list.Add(i + fixpos);
            }

            return list.Count == 0 ? new int[0] : list.ToArray();
        }
        /// <summary>
        /// With inByte true, it searches the last 50 bytes before len and returns what precedes the
        /// match. Otherwise it tries positions below 50 and returns the bytes after the match up to
        /// len. It returns null when nothing matches. Example: for self 1 2 3 4 and len 4,
        /// candidate 3 with inByte gives 1 2, and candidate 1 2 without it gives 3 4.
        /// </summary>
        public static byte[] LocateByte(byte[] self, int len, byte[] candidate, bool inByte)
        {
            if (IsEmptyLocate(self, candidate))
                return null;

            int result = -1;
            var fixpos = inByte ? 0 : candidate.Length;
            int start = 0;
            if (inByte)
                if (len > 50)
                    start = len - 50;
            // In the forward case, i stops at 50, or earlier where the candidate would run past len.
            int end = inByte ? len : Math.Min(50, len - candidate.Length + 1);
            for (int i = start; i < end; i++)
            {
                if (!IsMatch(self, i, candidate))
                    continue;
                result = i + fixpos;
                break;
            }
            if (result != -1)
            {
                byte[] results = null;

                if (inByte)
                {
                    results = new byte[result];
                    Array.Copy(self, 0, results, 0, results.Length);
                }
                else
                {
                    results = new byte[len - result];
                    Array.Copy(self, result, results, 0, results.Length);
                }

                return results;
            }
            return null;
        }
        /// <summary>
        /// Null or empty input, or a candidate longer than the array, means there is nothing to
        /// search.
        /// </summary>
        private static bool IsEmptyLocate(byte[] array, byte[] candidate)
        {
            return array == null
                || candidate == null
                || array.Length == 0
                || candidate.Length == 0
                || candidate.Length > array.Length;
        }
        private static bool IsMatch(byte[] array, int position, byte[] candidate)
        {
            // This bounds check keeps the comparison loop from reading past the array.
            if (candidate.Length > (array.Length - position))
                return false;

            for (int i = 0; i < candidate.Length; i++)
                if (array[position + i] != candidate[i])
                    return false;

            return true;
        }
    }
}
