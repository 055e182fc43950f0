namespace Reminiscence
{
    internal static class MusicTitles
    {
        /// <summary>
        /// The title the game's track list shows: the piece's name, or its trackId when the name is
        /// empty.
        /// </summary>
        public static string KeyFor(MusicPiece piece)
        {
            return string.IsNullOrEmpty(piece.name) ? piece.trackId : piece.name;
        }
    }
}
