using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Permissions;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security;
using System.Globalization;
using System.Management;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime;
using System.Runtime.Remoting.Lifetime;
using System.Data.SqlClient;
using Microsoft.Win32;


namespace Zenlefen.Utilities
{
    #region ZenlefenSingleKeyEncryption
    /// <summary>
    /// This is a class that encrypts and decrypts really big chunks of data with a single key
    /// </summary>
    public class ZenlefenSingleKeyEncryption
    {
        public const int KEY_SIZE = 512;
        public const int MAX_LEN = 1000000;

        public static byte[] GenerateKey()
        {
            return new DESCryptoServiceProvider().Key;
        }

        DESCryptoServiceProvider Crypto;

        /// <summary>
        /// Creates a new instance of this encryption class
        /// </summary>
        /// <param name="keyInfo">the key to use</param>
        public ZenlefenSingleKeyEncryption(byte[] keyInfo)
        {
            Crypto = new DESCryptoServiceProvider();
            Crypto.Key = keyInfo;
            Crypto.IV = new byte[8];
            Crypto.Padding = PaddingMode.PKCS7;
        }

        public ZenlefenSingleKeyEncryption(byte[] keyInfo, byte[] ivInfo)
        {
            Crypto = new DESCryptoServiceProvider();
            Crypto.Key = keyInfo;
            Crypto.IV = ivInfo;
            Crypto.Padding = PaddingMode.PKCS7;
        }

        /// <summary>
        /// Encrypts the specified byte buffer using the key passed in the constructor
        /// </summary>
        /// <param name="clearData"></param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] clearData)
        {
            if (clearData.Length > MAX_LEN)
                throw new ArgumentException("Data is too long");

            MemoryStream encryptedStream = new MemoryStream();
            CryptoStream encryptStream =
            new CryptoStream ( encryptedStream, Crypto.CreateEncryptor () , CryptoStreamMode.Write );
            encryptStream.Write(clearData, 0, clearData.Length);
            encryptStream.Close();

            byte[] ret = encryptedStream.ToArray();
            encryptedStream.Close();

            return ret;

        }

        /// <summary>
        /// Decrypts the specified byte buffer using the key passed in the constructor
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] encryptedData)
        {
            MemoryStream encryptedStream = new MemoryStream(encryptedData);
            CryptoStream encryptStream =
            new CryptoStream(encryptedStream, Crypto.CreateDecryptor(), CryptoStreamMode.Read);

            byte[] result = new byte[MAX_LEN];
            int size = encryptStream.Read(result, 0, MAX_LEN);

            byte[] trimmedResult = new byte[size];
            Array.Copy(result, trimmedResult, size);

            encryptStream.Close();
            encryptedStream.Close();

            return trimmedResult;

        }

    }
    #endregion

    public delegate void QTimedThreadStart(int ID);

    #region SlgpFlags
    [Flags]
    public enum SLGP_FLAGS
    {
        /// <summary>Retrieves the standard short (8.3 format) path to the file.</summary>
        SLGP_SHORTPATH = 0x1,
        /// <summary>Retrieves the Universal Naming Convention (UNC) path to the file.</summary>
        SLGP_UNCPRIORITY = 0x2,
        /// <summary>Retrieves the raw path to the file.</summary>
        SLGP_RAWPATH = 0x4
    }
    #endregion

    #region RuntimeDLL
    [Serializable()]
    public class RuntimeDLL
    {
        public string Filename;
        public string DLLPath;
        public byte[] CorrectHash;
        public int ID;
        public int Type;

        public bool Loaded { get { return (LoadedAssembly != null); } }

        public static RuntimeDLL NewFromFile(string path, string filename, byte[] correctHash)
        {
            RuntimeDLL ret = new RuntimeDLL();
            ret.Filename = filename;
            ret.DLLPath = path;
            string fileName = path + "\\" + filename;
            ret.CorrectHash = correctHash;
            if (correctHash != null)
            {
                if (!ret.HashEquals(SyroRia.MD5FileHash(fileName)))
                    throw new InvalidDataException("Hash does not match for DLL " + fileName);
            }

            return ret;
        }

        public static RuntimeDLL GetDLLContainingInterface(Type interfaceType)
        {

            Assembly caller = Assembly.GetCallingAssembly();

            AssemblyName[] names = caller.GetReferencedAssemblies();

            foreach (AssemblyName name in names)
            {
                Assembly assembly = Assembly.Load(name);
                foreach (Type t in assembly.GetTypes())
                {
                    if (t.GetInterface(interfaceType.Name) != null)
                        return new RuntimeDLL(assembly);
                }
            }

            return null;
        }

        public string Version = "1.0.0.0";
        public string Culture = "";
        public byte[] PublicKey = null;

        Dictionary<Type, Object> BoundClasses = new Dictionary<Type, object>();

        public Assembly LoadedAssembly = null;
        public RuntimeDLL(int id, string path, string filename, byte[] correctHash, int type)
        {
            Filename = filename;
            DLLPath = path;
            CorrectHash = correctHash;
            ID = id;
            Type = type;
        }

        RuntimeDLL() { }
        RuntimeDLL(Assembly alreadyLoadedAssembly)
        {
            Filename = Path.GetFileName(alreadyLoadedAssembly.GetFiles()[0].Name);
            DLLPath = Path.GetDirectoryName(Path.GetFullPath(alreadyLoadedAssembly.GetFiles()[0].Name));
            CorrectHash = null;
            ID = 0;
            Type = 0;

            AssemblyName an = alreadyLoadedAssembly.GetName();
            Version = an.Version.ToString();
            Culture = an.CultureInfo.ToString();
            PublicKey = an.GetPublicKey();
            LoadedAssembly = alreadyLoadedAssembly;

        }

        public AssemblyName AssemblyName
        {
            get
            {
                AssemblyName an = new AssemblyName();
                an.CodeBase = "file:\\\\" + DLLPath + "\\" + Filename;
                an.Name = Path.GetFileNameWithoutExtension(Filename);
                an.Version = new Version(Version);
                an.CultureInfo = new CultureInfo(Culture);
                an.SetPublicKey(PublicKey);
                return an;
            }
        }

        public void StrongLoad()
        {
            if (LoadedAssembly == null)
            {
                LoadedAssembly = Assembly.Load(AssemblyName);
            }

        }

        public void StrongLoad(string versionString, string cultureString, byte[] publicKey)
        {
            Version = versionString;
            Culture = cultureString;
            PublicKey = publicKey;
            StrongLoad();
        }

        public void WeakLoad()
        {
            if (LoadedAssembly == null)
            {
                LoadedAssembly = Assembly.LoadFrom(DLLPath + "\\" + Filename);
            }
        }


        public bool HashEquals(byte[] testHash)
        {
            for (int i = 0; i < testHash.Length; i++)
            {
                if (testHash[i] != CorrectHash[i])
                    return false;

            }

            return true;

        }

        public object BindToInterface(Type interfaceType)
        {
            if (LoadedAssembly == null)
                throw new InvalidOperationException("Must load assembly before bind");

            if (BoundClasses.ContainsKey(interfaceType))
            {
                return BoundClasses[interfaceType];
            }

            Type[] types = LoadedAssembly.GetTypes();

            foreach (Type t in types)
            {
                if (t.GetInterface(interfaceType.Name) != null)
                {
                    object ret = Activator.CreateInstance(t);
                    BoundClasses[interfaceType] = ret;
                    return ret;
                }
            }

            throw new Exception("Cannot find " + interfaceType.Name + " in DLL " + Filename);

        }
    }
    #endregion

    #region CrossDomainAssemblyLoader
    // This class does the loading in the application domain
    [Serializable]
    public class CrossDomainAssemblyLoader : MarshalByRefObject
    {
        AssemblyName _AssemblyName;
        public Assembly LoadedAssembly;
        int _ID;

        public string CurrentAssemblyName
        {
            get
            {
                return _AssemblyName.ToString();
            }
        }

        public int ID
        {
            get
            {
                return _ID;
            }
        }

        int RemotingTimeoutSeconds = 60;

        object[] EvidenceForOurDirectory;

        public void Load(AssemblyName assemblyName, int assemblyID, string mainEXEAssemblyCodeBase)
        {
            // to resolve the linking correctly, referenced assemblies are marked as coming from the main exe's directory
            string dir = Path.GetDirectoryName(mainEXEAssemblyCodeBase);
            Url url = new Url(dir);
            EvidenceForOurDirectory = new object[] { url };
            _ID = assemblyID;
            _AssemblyName = assemblyName;

            ResolveEventHandler EventAssemblyResolveHandler = new ResolveEventHandler(EventAssemblyResolve);

            AppDomain currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += EventAssemblyResolveHandler;

            LoadedAssembly = currentDomain.Load(_AssemblyName);
        }

        public object BindToInterface(Type interfaceType)
        {
            if (LoadedAssembly == null)
                throw new InvalidOperationException("Must load assembly before bind");

            Type[] types = LoadedAssembly.GetTypes();

            foreach (Type t in types)
            {
                if (t.GetInterface(interfaceType.Name) != null)
                {
                    return Activator.CreateInstance(t);
                }
            }

            throw new Exception("Cannot find " + interfaceType.Name + " in DLL " + LoadedAssembly.FullName);

        }

        // Load raises the resolve event again for a name it can't find: that inner request gets null
        List<string> NamesBeingResolved = new List<string>();

        Assembly EventAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            if (NamesBeingResolved.Contains(args.Name))
                return null;

            object[] evidenceArgs = null;
            if (args.Name.Contains("SyroRia"))
            {
                evidenceArgs = EvidenceForOurDirectory;
            }

            NamesBeingResolved.Add(args.Name);
            try
            {
                return Assembly.Load(args.Name, new Evidence(evidenceArgs, null));
            }
            finally
            {
                NamesBeingResolved.Remove(args.Name);
            }
        }

        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial)
            {
                LeaseSponsor = RemotingLeaseSponsor.InitializeLifetimeService(ref lease, RemotingTimeoutSeconds);
            }
            return lease;
        }

        RemotingLeaseSponsor LeaseSponsor;

        public void MarkForDisposal()
        {
            LeaseSponsor.MarkForDisposal();

        }

    }
    #endregion

    #region AssemblyLocator
    // This class remembers every assembly loaded in the domain and resolves requests for them

    public static class AssemblyLocator
    {
        static Dictionary<string, Assembly> _assemblies;
        static AppDomain _domain;

        public static void Init(AppDomain domain)
        {
            _domain = domain;
            if (_domain == null)
                _domain = AppDomain.CurrentDomain;

            _assemblies = new Dictionary<string, Assembly>();
            _domain.AssemblyLoad +=new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
            
            _domain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly found = null;
            _assemblies.TryGetValue(args.Name, out found);
            return found;

        }

        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Assembly loaded = args.LoadedAssembly;
            _assemblies[loaded.FullName] = loaded;
        }
    }
    #endregion



    #region ZenlefenZip
    public static class ZenlefenZip
    {
        /// <summary>
        /// Makes a zip file from all the files.  Call with relative filenames for files
        /// if you want to get the right paths
        /// </summary>
        /// <param name="outPathname"></param>
        /// <param name="files"></param>
        /// <returns></returns>
        public static bool CreateZipFile(string outPathname, string[] files, string basePath)
        {

            FileStream fsOut = File.Create(outPathname);
            ZipOutputStream zipStream = new ZipOutputStream(fsOut);

            zipStream.SetLevel(3); //0-9, 9 being the highest level of compression

            zipStream.Password = null;  // Null is the same as not setting.

            foreach (string filename in files)
            {
                FileInfo fi = new FileInfo(filename);

                string entryName = ZipEntry.CleanName (SyroRia.GetRelativePath(basePath,filename));

                ZipEntry newEntry = new ZipEntry(entryName);

                newEntry.DateTime = fi.LastWriteTime; // Note the zip format stores 2 second granularity

                // To permit the zip to be unpacked by built-in extractor in WinXP and Server2003, WinZip 8, Java, and other older code,
                // you need to do one of the following: Specify UseZip64.Off, or set the Size.
                // If the file may be bigger than 4GB, or you do not need WinXP built-in compatibility, you do not need either,
                // but the zip will be in Zip64 format which not all utilities can understand.
                zipStream.UseZip64 = UseZip64.Off;
                newEntry.Size = fi.Length;

                zipStream.PutNextEntry (newEntry);

                // Zip the file in buffered chunks
                // the "using" will close the stream even if an exception occurs
                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename))
                {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }
                zipStream.CloseEntry();
            }


            zipStream.IsStreamOwner = true;	// Makes the Close also Close the underlying stream
            zipStream.Close();

            return true;

        }
    }
    #endregion

}
