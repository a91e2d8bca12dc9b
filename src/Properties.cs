using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using System.IO;
using Windows.Storage.Streams;

namespace IBM.Fenmeto
{
    /// <summary>
    /// C# Client Properties file processer.  
    ///  This class parses the provided properties file and provides access to the values stored within.
    /// </summary>
    internal class Properties
    {
        /// <summary>
        /// The file stream
        /// </summary>
        private StreamReader fileStream;

        /// <summary>
        /// The values
        /// </summary>
        private Dictionary<string, string> values;

        /// <summary>
        /// The MSG
        /// </summary>
        private WLMessages msg = WLMessages.getInstance();

        /// <summary>
        /// The hash
        /// </summary>
        private static string HASH = "#";

        /// <summary>
        /// Initializes a new instance of the <see cref="Properties"/> class.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <exception cref="FenmetoException">WLCLIENT_ERROR</exception>
        internal Properties(string filename)
        {
            try
            {
                values = new Dictionary<string, string>();
                // Blocks on the async load. Because the load uses ConfigureAwait(false), the
                // continuation does not need the calling thread.
                values = loadProperties(filename).GetAwaiter().GetResult();
                if (values == null)
                {
                    throw new FenmetoException(msg.getMessage("WLCLIENT_ERROR"));
                }
            }
            catch (Exception)
            {
                // Any failure, including parse errors, comes out as a WLCLIENT_ERROR, and the
                // cause is dropped.
                throw new FenmetoException(msg.getMessage("WLCLIENT_ERROR"));
            }

        }

        /// <summary>
        /// Gets the specified property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>System.String.</returns>
        internal string get(string propertyName)
        {

            string val = null;
            try
            {
                if (values.ContainsKey(propertyName))
                {
                    val = values[propertyName];
                }
                else
                {
                    val = null;
                }

            }
            catch (System.Collections.Generic.KeyNotFoundException e)
            {
                val = null;

            }
            return val;
        }

        /// <summary>
        /// Loads the properties.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns>Task&lt;Dictionary&lt;System.String, System.String&gt;&gt;.</returns>
        /// <exception cref="FenmetoException">WLCLIENT_PARSE_ERROR</exception>
        internal async Task<Dictionary<string,string>> loadProperties(string filename)
        {
            Dictionary<String, String> properties = new Dictionary<String, String>();
            try
            {
                StorageFile file = await Windows.ApplicationModel.Package.Current.InstalledLocation.GetFileAsync(filename).AsTask<StorageFile>().ConfigureAwait(false);
                if (file == null)
                    throw new FenmetoException(msg.getMessage("Properties.WLCLIENT_ERROR"));

                // Lines are read as UTF-8 from the installed package, which is read-only at run
                // time.
                IList<string> lines = Windows.Storage.FileIO.ReadLinesAsync(file,Windows.Storage.Streams.UnicodeEncoding.Utf8).GetAwaiter().GetResult();

                foreach (string line in lines)
                {
                    // Only lines starting with '#' count as comments. Blank lines and lines
                    // without '=' are skipped by the length check.
                    if (!line.StartsWith(HASH))
                    {
                        // The value runs from the first '=' to the end. For example, "url=a=b"
                        // stores "a=b".
                        string[] keyValue = line.Split('=', 2);
                        if (keyValue.Length >= 2)
                        {
                            keyValue[0] = keyValue[0].Trim();
                            keyValue[1] = keyValue[1].Trim();
                            // A repeated key throws and the whole load fails; Add does not
                            // overwrite.
                            properties.Add(keyValue[0], keyValue[1]);
                        }
                    }
                }
                return properties;
            }
            catch (Exception e)
            {
                throw new FenmetoException(msg.getMessage("Properties.WLCLIENT_PARSE_ERROR"), e);
            }
        }
    }
}
