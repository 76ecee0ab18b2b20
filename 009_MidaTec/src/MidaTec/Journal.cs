/*
 * Holds one open journal file and how many of its entries are done.
 */
using System.IO;

namespace MidaTec
{
    public class Journal
    {
        public FileStream stream;
        public int done;
    }
}
