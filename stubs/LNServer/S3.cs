// The LN server stand-in on the multi-tenant cloud (--s3): its S3 buckets are on the S3 server
// that the environment variable AWS_ENDPOINT_URL_S3 names (moto's server here). Options, with
// their defaults: --temp-bucket lntemp --temp-key tenant/tmp --appdata-bucket lnappdata
// --appdata-key tenant/appdata --kms-key-arn arn:aws:kms:us-east-1:000000000000:key/lnt
// --region us-east-1 --token-minutes 60, and --poll-s3-for-printer / --poll-s3-for-print-item.
// It creates the buckets, hands out federation tokens, and moves files between appdata/ and the
// temp bucket (key TEMPKEY/PATH). With --protocol 0 the buckets come from getTenantData.
// Polling: once a second, for each new print item of a printer in printers.txt, it puts the
// marker TEMPKEY/printers/ID (pollS3ForPrinter), or the item itself as
// TEMPKEY/printers/ID/NAME, with status in.progress until the service deletes it: then done
// (pollS3ForPrintItem). ID is the printer's path in URL-safe base64.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace LNServer
{
    partial class Program
    {
        static AmazonS3Client s3;

        static string TempBucket { get { return Option("temp-bucket", "lntemp"); } }
        static string TempKey { get { return Option("temp-key", "tenant/tmp"); } }
        static string AppDataBucket { get { return Option("appdata-bucket", "lnappdata"); } }
        static string AppDataKey { get { return Option("appdata-key", "tenant/appdata"); } }
        static string KmsKeyArn { get { return Option("kms-key-arn", "arn:aws:kms:us-east-1:000000000000:key/lnt"); } }
        static string Region { get { return Option("region", "us-east-1"); } }

        static void StartS3()
        {
            s3 = new AmazonS3Client(new BasicAWSCredentials("lnserver", "lnserver"), RegionEndpoint.GetBySystemName(Region));
            foreach (string bucket in new[] { TempBucket, AppDataBucket })
            {
                if (!s3.ListBuckets().Buckets.Any(b => b.BucketName == bucket))
                    s3.PutBucket(bucket);
            }
            if (Option("poll-s3-for-printer") != null || Option("poll-s3-for-print-item") != null)
            {
                new Thread(() => { while (true) { try { Poll(); } catch (Exception ex) { Console.WriteLine("S3 polling: " + ex.Message); } Thread.Sleep(1000); } }) { IsBackground = true }.Start();
            }
        }

        static XElement BackendInfo()
        {
            bool cloud = Option("s3") != null;
            return new XElement("backendInfo",
                new XElement("protocolVersion", Option("protocol", "3")),
                new XElement("isMTCloud", cloud ? "true" : "false"),
                cloud ? new[] {
                    new XElement("tempS3Bucket", TempBucket), new XElement("tempS3Key", TempKey), new XElement("kmsKeyARN", KmsKeyArn),
                    new XElement("appDataS3Bucket", AppDataBucket), new XElement("appDataS3Key", AppDataKey),
                    new XElement("pollS3ForPrinter", Option("poll-s3-for-printer") != null ? "true" : "false"),
                    new XElement("pollS3ForPrintItem", Option("poll-s3-for-print-item") != null ? "true" : "false") } : null);
        }

        static XElement FederationToken()
        {
            return new XElement("federationToken",
                new XElement("AccessKeyId", "ASIA" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant()),
                new XElement("SecretAccessKey", Guid.NewGuid().ToString("N")),
                new XElement("SessionToken", Guid.NewGuid().ToString("N")),
                new XElement("Expiration", DateTime.UtcNow.AddMinutes(int.Parse(Option("token-minutes", "60"))).ToString("o")),
                new XElement("RegionCode", Region));
        }

        static XElement TenantData()
        {
            return new XElement("tenantDataInfo", new XElement("s3bucket", TempBucket), new XElement("s3key", TempKey), new XElement("kmskeyarn", KmsKeyArn));
        }

        static string TempObject(string path)
        {
            return TempKey + "/" + path.Replace('\\', '/').TrimStart('/');
        }

        static void CopyToTempBucket(string file)
        {
            s3.PutObject(new PutObjectRequest { BucketName = TempBucket, Key = TempObject(file), FilePath = ExistingFile(file) });
        }

        static void MoveFromTempBucket(string file, bool rename)
        {
            string download = Path.Combine(temp, Guid.NewGuid().ToString("N"));
            using (GetObjectResponse response = s3.GetObject(TempBucket, TempObject(file)))
                response.WriteResponseStreamToFile(download);
            Move(download, AppData(file), rename);
            s3.DeleteObject(TempBucket, TempObject(file));
        }

        static void ArchiveInS3(string source, string target)
        {
            string file = ExistingFile(source);
            if (target != null)
                s3.PutObject(new PutObjectRequest { BucketName = AppDataBucket, Key = AppDataKey + "/" + target.Replace('\\', '/').TrimStart('/'), FilePath = file });
            File.Delete(file);
        }

        static string PrinterId(string printer)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(printer)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static void Poll()
        {
            var printers = Printers();
            foreach (PrintItem item in Items().Where(i => i.Printer != null && printers.ContainsKey(i.Printer)))
            {
                string folder = TempKey + "/printers/" + PrinterId(item.Printer);
                if (Option("poll-s3-for-print-item") != null)
                {
                    if (item.Status == "new")
                    {
                        s3.PutObject(new PutObjectRequest { BucketName = TempBucket, Key = folder + "/" + item.Name, FilePath = item.File });
                        File.WriteAllText(item.File + ".status", "in.progress");
                    }
                    else if (item.Status == "in.progress" && s3.ListObjectsV2(new ListObjectsV2Request { BucketName = TempBucket, Prefix = folder + "/" + item.Name }).S3Objects.Count == 0)
                    {
                        File.WriteAllText(item.File + ".status", "done");
                    }
                }
                else if (item.Status == "new" && s3.ListObjectsV2(new ListObjectsV2Request { BucketName = TempBucket, Prefix = folder }).S3Objects.Count == 0)
                {
                    s3.PutObject(new PutObjectRequest { BucketName = TempBucket, Key = folder, ContentBody = "" });
                }
            }
        }
    }
}
