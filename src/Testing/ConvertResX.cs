using System.Collections;
using System.Resources;
namespace Syncfusion.Testing
{
    class ConvertResX
    {
        /// <summary>
        /// Reads every resource of the resx file args[0] and writes them all to args[1] in the
        /// current ResX format. A source that cannot be read throws before args[1] is written.
        /// </summary>
        public static void Run(string[] args)
        {
            using (ResXResourceReader reader = new ResXResourceReader(args[0]))
            {
                IDictionaryEnumerator resources = reader.GetEnumerator();
                using (ResXResourceWriter writer = new ResXResourceWriter(args[1]))
                {
                    while (resources.MoveNext())
                    {
                        writer.AddResource((string)resources.Key, resources.Value);
                    }
                }
            }
        }
    }
}
