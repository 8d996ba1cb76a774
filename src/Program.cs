using Server.SF_DocumentManager;

namespace Server
{
    public static class Program
    {
        public static void Main()
        {
            using var documentManager = new DocumentManager();
            documentManager.Start();
            Console.ReadLine();
            documentManager.Stop();
        }
    }
}
