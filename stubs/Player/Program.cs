// The host's part: stands in for Unity's player (placeholder until the player lands).
namespace Player
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
