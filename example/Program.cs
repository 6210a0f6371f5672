namespace Example
{
    /// <summary>
    /// Plays the calling program's part: hands VO2OPENXML the sheet name, the sheet buffer, the
    /// file name and the column width buffer, and shows the text that comes back.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                System.Console.WriteLine("usage: Example <cName> <cSheet> <cFileName> <cColwidth>");
                return 1;
            }

            string cResult = Zalvotra.Zalvotra.VO2OPENXML(args[0], args[1], args[2], args[3]);

            if (cResult != "")
            {
                System.Console.WriteLine(cResult);
                return 1;
            }

            System.Console.WriteLine("Written: " + args[2]);
            return 0;
        } //Main
    } //class Program
} //namespace Example
