/*
 * Each file kind takes the value of the same-named OrderType member, so casting between the two
 * enums keeps the kind.
 */
namespace CommunicationLib.Model
{
    public enum FileType
    {
        Voice = OrderType.Voice,
        Audio = OrderType.Audio,
        Image = OrderType.Image,
        GIF = OrderType.GIF,
        Video = OrderType.Video,
        Document = OrderType.Document,
        File = OrderType.File,
        Story = OrderType.Story,
        UnknowenType = OrderType.UnknowenType

    }
}
