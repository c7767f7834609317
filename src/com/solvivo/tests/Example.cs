using System;
using System.Collections;
using System.Resources;
using System.Reflection;
using System.IO;
using System.Drawing;

namespace com.solvivo.tests
{
    /// <summary>
    /// Demonstration code that round-trips a small object through a binary file and lists embedded
    /// form resources.
    /// </summary>
    [Serializable]
    class Tutorial
    {
        public int ID;
        public string Name;
        static void Main(string[] args)
        {

            Tutorial t = new Tutorial();
            t.ID = 1;
            t.Name = ".Net";

            // The path is fixed to drive E, so this fails on machines without that drive.
            Stream stream = new FileStream("E:\\ExampleNew.txt", FileMode.Create, FileAccess.Write);
            WriteTutorial(stream, t);
            stream.Close();

            stream = new FileStream("E:\\ExampleNew.txt", FileMode.Open, FileAccess.Read);
            Tutorial t2 = ReadTutorial(stream);
            Console.WriteLine(t2.ID);
            Console.WriteLine(t2.Name);
            stream.Close();
            Console.ReadKey();
        }



        public static void Deserialize()
        {
            Stream stream = new FileStream("E:\\ExampleNew.txt", FileMode.Open, FileAccess.Read);

            Tutorial t2 = ReadTutorial(stream);
            stream.Close();
            Console.WriteLine(t2.ID);
            Console.WriteLine(t2.Name);
        }


        public static void DeserializeIcon()
        {
            string resourceName = "com.solvivo.gui.form.MainForm.resources";
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);


            // GetManifestResourceStream returns null when the name is not embedded, and the reader
            // then throws.
            using (ResourceReader reader = new ResourceReader(stream))
            {
                IDictionaryEnumerator dict = reader.GetEnumerator();
                while (dict.MoveNext())
                {
                    Icon i = dict.Value as Icon;
                    if (i == null)
                        continue;
                    Console.WriteLine(i.Width);
                    Console.WriteLine(i.Height);
                    // Only the first icon resource is printed.
                    break;
                }
            }
        }

        private static void WriteTutorial(Stream stream, Tutorial tutorial)
        {
            // The layout is an Int32 ID, a Boolean presence flag, then the length-prefixed Name
            // only when the flag is true; ReadTutorial must read in the same order.
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(tutorial.ID);
            writer.Write(tutorial.Name != null);
            if (tutorial.Name != null)
                writer.Write(tutorial.Name);
            writer.Flush();
        }

        private static Tutorial ReadTutorial(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            Tutorial tutorial = new Tutorial();
            tutorial.ID = reader.ReadInt32();
            if (reader.ReadBoolean())
                tutorial.Name = reader.ReadString();
            return tutorial;
        }
    }

    public class Example
    {
        public static void Main()
        {
            Console.WriteLine("Resources in com.solvivo.gui.form.MainForm.resources:");

            // Create a ResourceReader for the main form resources file.
            ResourceReader rr = new ResourceReader(@".\com.solvivo.gui.form.MainForm.resources");

            // Create an IDictionaryEnumerator to read the resources.
            IDictionaryEnumerator dict = rr.GetEnumerator();

            // Read the resources one at a time.
            while (dict.MoveNext())
                Console.WriteLine("   {0}: '{1}' (Type {2})", dict.Key, 
                                                              dict.Value, 
                                                              dict.Value.GetType().Name);

            // A ResourceReader enumerator cannot be reset by reuse, so a fresh one is requested
            // for the second pass.
            dict = rr.GetEnumerator();
            while (dict.MoveNext())
            {
                Icon ic = dict.Value as System.Drawing.Icon;
                if (ic == null)
                    continue;
                Console.WriteLine("test is not null {0}", ic);
                // Every icon is saved to the same desktop file, so only the last one found
                // remains.
                string filepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\IconData.ico";
                using (FileStream fs = new FileStream(filepath, FileMode.Create))
                {
                    ic.Save(fs);
                }
            }
            rr.Close();
        }
    }
}
