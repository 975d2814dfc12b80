// Stand-in for svservice.exe, the agent service that mounts and unmounts packages on a Windows
// machine. It mounts nothing: it keeps what it has delivered to this machine in a record file
// beside itself and answers from that record. Protocol (`svservice.exe embed`): one UTF-16LE
// line "avadirect;1;<command>;<enforce>;<json>" on stdin, "1;Success;<payload>" or
// "1;Failure;<reason>" on stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace SvService
{
    class Program
    {
        static readonly string strRecordPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "svservice.record.json");
        static readonly JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };

        static int Main(string[] args)
        {
            string strResponse;
            try
            {
                strResponse = "1;Success;" + Handle(ReadRequest());
            }
            catch (Exception e)
            {
                strResponse = "1;Failure;" + e.Message;
            }
            byte[] bytes = new UnicodeEncoding(false, false).GetBytes(strResponse);
            using (Stream stdout = Console.OpenStandardOutput())
            {
                stdout.Write(bytes, 0, bytes.Length);
            }
            return 0;
        }

        static string ReadRequest()
        {
            using (var reader = new StreamReader(Console.OpenStandardInput(), new UnicodeEncoding(false, false)))
            {
                return reader.ReadLine() ?? "";
            }
        }

        static string Handle(string strRequest)
        {
            string[] fields = strRequest.Split(new[] { ';' }, 5);
            if (fields.Length < 5 || fields[0] != "avadirect" || fields[1] != "1")
            {
                throw new Exception("Invalid request: " + strRequest);
            }

            List<Dictionary<string, object>> record = ReadRecord();
            switch (fields[2])
            {
                case "InstallPackageDirect":
                    Mount(record, Body(fields[4]));
                    break;
                case "UninstallPackageDirect":
                    Unmount(record, Body(fields[4]));
                    break;
                case "SwapPackageDirect":
                    Dictionary<string, object> body = Body(fields[4]);
                    object[] jsonBased = (object[])body["json_based"];
                    object[] specs = (object[])body["args"];
                    Unmount(record, new Dictionary<string, object> { { "json_based", jsonBased[0] }, { "args", specs[0] } });
                    Mount(record, new Dictionary<string, object> { { "json_based", jsonBased[1] }, { "args", specs[1] } });
                    break;
                case "GetEntitlementsAvSpecDirect":
                    return Entitlements(record);
                default:
                    throw new Exception("Unknown command: " + fields[2]);
            }
            File.WriteAllText(strRecordPath, serializer.Serialize(record));
            return "";
        }

        static Dictionary<string, object> Body(string strJson)
        {
            var payload = (Dictionary<string, object>)serializer.DeserializeObject(strJson);
            return (Dictionary<string, object>)payload["params"];
        }

        static List<Dictionary<string, object>> ReadRecord()
        {
            if (!File.Exists(strRecordPath))
            {
                return new List<Dictionary<string, object>>();
            }
            return serializer.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(strRecordPath));
        }

        static void Mount(List<Dictionary<string, object>> record, Dictionary<string, object> body)
        {
            var jsonBased = (Dictionary<string, object>)body["json_based"];
            var spec = (Dictionary<string, object>)body["args"];
            string strPackagePath = (string)jsonBased["package_path"];
            if (!File.Exists(strPackagePath))
            {
                throw new Exception("Package not found: " + strPackagePath);
            }
            string strVolumeId = (string)jsonBased["appstack"];
            record.RemoveAll(entry => (string)entry["volume_id"] == strVolumeId);
            record.Add(new Dictionary<string, object>
            {
                { "volume_id", strVolumeId },
                { "path", strPackagePath },
                { "app_id", spec["app_id"] },
                { "app_prod_id", spec["appproductid"] },
                { "metadata_path", ((Dictionary<string, object>)spec["config"])["datafilepath"] },
            });
        }

        static void Unmount(List<Dictionary<string, object>> record, Dictionary<string, object> body)
        {
            string strVolumeId = (string)((Dictionary<string, object>)body["json_based"])["appstack"];
            if (record.RemoveAll(entry => (string)entry["volume_id"] == strVolumeId) == 0)
            {
                throw new Exception("Package is not delivered: " + strVolumeId);
            }
        }

        static string Entitlements(List<Dictionary<string, object>> record)
        {
            if (record.Count == 0)
            {
                return "";
            }
            var modeData = new Dictionary<string, object>
            {
                { "disks", record.Select(entry => new Dictionary<string, object> { { "volume_id", entry["volume_id"] }, { "path", entry["path"] } }).ToList() },
                { "apps", record.Select(entry => new Dictionary<string, object>
                    {
                        { "volume_id", entry["volume_id"] },
                        { "app_id", entry["app_id"] },
                        { "app_prod_id", entry["app_prod_id"] },
                        { "app_metadata", new Dictionary<string, object> { { "path", entry["metadata_path"] } } },
                    }).ToList() },
            };
            return serializer.Serialize(new Dictionary<string, object> { { "mode", "agent" }, { "mode_data", modeData } });
        }
    }
}
