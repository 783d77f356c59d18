/*
 * Plain holder for integer Start and End, unchecked against each other.
 */
namespace CommunicationLibNF.ByteSpreater
{
    public class StartEndPack
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
