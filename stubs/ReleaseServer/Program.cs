// Stand-in for the ValvoVio release server, on this machine only.
// Usage: ReleaseServer <port> <folder> <version> <published_at> [ValvoVioInstallEngine.exe]
// Packs <folder>/ValvoVio-<version>.zip from version.txt and the engine (if named), then serves on
// 127.0.0.1:<port> GET /releases/latest.json, the manifest of that zip as packed, signed with the
// test key in test-key.txt, and GET /releases/<zip>, read from disk on each download.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace ValvoVio.ReleaseServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string port=args[0],folder=args[1],version=args[2],published=args[3];
            string name="ValvoVio-"+version+".zip",zip=Path.Combine(folder,name);
            Directory.CreateDirectory(folder);
            File.Delete(zip);
            using(ZipArchive archive=ZipFile.Open(zip,ZipArchiveMode.Create))
            {
                using(var writer=new StreamWriter(archive.CreateEntry("version.txt").Open())) writer.Write(version);
                if(args.Length>4) archive.CreateEntryFromFile(args[4],"ValvoVioInstallEngine.exe");
            }
            string prefix="http://127.0.0.1:"+port+"/releases/";
            byte[] bytes=File.ReadAllBytes(zip);
            var manifest=new Dictionary<string,object>();
            manifest["version"]=version;
            manifest["url"]=prefix+name;
            manifest["size"]=bytes.Length;
            using(var sha=SHA256.Create()) manifest["sha256"]=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
            manifest["published_at"]=published;
            byte[] latest=Encoding.UTF8.GetBytes(Sign(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest))));

            var listener=new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving "+prefix+"latest.json");
            for(;;)
            {
                HttpListenerContext context=listener.GetContext();
                string path=context.Request.Url.AbsolutePath;
                byte[] body=path=="/releases/latest.json" ? latest : path=="/releases/"+name ? File.ReadAllBytes(zip) : null;
                context.Response.StatusCode=body==null ? 404 : 200;
                if(body!=null) context.Response.OutputStream.Write(body,0,body.Length);
                context.Response.Close();
            }
        }

        /// <summary>The wire format of latest.json: the manifest and its r‖s signature, both base64.</summary>
        static string Sign(byte[] manifest)
        {
            string[] key=File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-key.txt"));
            X9ECParameters curve=NistNamedCurves.GetByName("P-256");
            var signer=new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true,new ECPrivateKeyParameters(new BigInteger(1,Convert.FromBase64String(key[2])),new ECDomainParameters(curve)));
            byte[] hash;
            using(var sha=SHA256.Create()) hash=sha.ComputeHash(manifest);
            BigInteger[] rs=signer.GenerateSignature(hash);
            byte[] signature=Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32,rs[0]),BigIntegers.AsUnsignedByteArray(32,rs[1]));
            return "{\"manifest\":\""+Convert.ToBase64String(manifest)+"\",\"signature\":\""+Convert.ToBase64String(signature)+"\"}";
        }
    }
}
