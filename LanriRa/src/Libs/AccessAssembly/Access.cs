using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xamarin.Forms;

namespace LanriRa.Libs.AccessAssembly
{
    public class Access
    {
        private Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        private Stream myStream = null;
        /// <summary>
        /// Throws when no resource has this name, because the returned stream is then null.
        /// </summary>
        public Stream getByName(string name)
        {
            myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            myStream = myAssembly.GetManifestResourceStream(name);
            myStream.Position = 0;
            return myStream;
        }
        /// <summary>
        /// The image is copied into memory so the factory can return a new stream of it each time
        /// it is called.
        /// </summary>
        public ImageSource GetImageSource(string name)
        {
            var fileStream = getByName(name);
            var ms = new System.IO.MemoryStream();
            fileStream.CopyTo(ms);
            fileStream.Dispose();
            ms.Position = 0;

            return ImageSource.FromStream(()=>new System.IO.MemoryStream(ms.ToArray()));
        }
        public string[] getAllResourceNames<T>(T _class)
        {
            return typeof(T).Assembly.GetManifestResourceNames();

        }

    }
}
