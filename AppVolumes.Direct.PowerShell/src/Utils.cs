/*
 * Helpers for PowerShell cmdlets that check a .vhd package and its sibling .json metadata, read
 * fields from that metadata, and exchange semicolon-delimited messages with svservice.exe over its
 * standard input and output. SendPayloadToSvservice and GetPayloadFromSvservice build a request,
 * and InvokeSvService runs the process and passes its output to ParseSvserviceResponse. Other
 * helpers resolve a package family name through kernel32, build a product id from a hash, mask
 * passwords in JSON text and read a DWORD from HKLM. Public methods catch their own exceptions,
 * log them and return false, empty or null instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using AppVolumes.Common.Logging;

namespace AppVolumes.Direct.PowerShell
{
	class Utils
	{
		/// <summary>
		/// The Error marshalling hands back the native result code as an int, where 0 means
		/// success, and packageFamilyNameLength is updated by the call.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, PreserveSig = true)]
		[return: MarshalAs(UnmanagedType.Error)]
		private static extern int PackageFamilyNameFromFullName([In] string packageFullName, ref uint packageFamilyNameLength, [Out] StringBuilder packageFamilyName);

		/// <summary>
		/// Returns String.Empty on any failure, including a null or empty name, because the
		/// ArgumentNullException thrown below is caught and logged here.
		/// </summary>
		public static string GetPackageFamilyName(string packageFullName)
		{
			try
			{
				if (string.IsNullOrEmpty(packageFullName))
				{
					throw new ArgumentNullException("packageFullName");
				}

				// The first attempt uses a 256-character buffer. If a second attempt still fails,
				// the InvalidOperationException below ends in the catch block.
				uint packageFamilyNameLength = 256u;
				StringBuilder packageFamilyNameBuffer = new StringBuilder((int)packageFamilyNameLength);
				int hr = PackageFamilyNameFromFullName(packageFullName, ref packageFamilyNameLength, packageFamilyNameBuffer);

				// Buffer was too small, we retry once by setting the capacity based on the last return info from the method
				if (hr == 122)
				{
					packageFamilyNameBuffer.Capacity = (int)packageFamilyNameLength;
					hr = PackageFamilyNameFromFullName(packageFullName, ref packageFamilyNameLength, packageFamilyNameBuffer);
				}
				if (hr != 0)
				{
					throw new InvalidOperationException(string.Format("Failed to get package family name. Error code: {0}", hr));
				}

				return packageFamilyNameBuffer.ToString();
			}
			catch (Exception ex)
			{
				Logger.LogConsole(ex.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
			}
			return String.Empty;
		}

		/// <summary>
		/// Rewrites every "password" value that is a non-empty quoted string and also drops spaces
		/// around the colon, so "password" : "abc" becomes "password":"*****". An empty "" value is
		/// not matched and stays as it is.
		/// </summary>
		public static string MaskPasswords(string strInput)
		{
			Regex rgx = new Regex("\"password\"\\s*:\\s*\"[^\"]+\"");
			return rgx.Replace(strInput, "\"password\":\"*****\"");
		}

		/// <summary>
		/// Both arguments are ref: the package path comes back without any provider prefix, and the
		/// metadata path is set only after the .vhd checks pass. Returns true only when the .vhd
		/// file and its sibling .json file both exist.
		/// </summary>
		public static bool ValidatePackageAndJson(ref string strFullPackagePath, ref string strPackageMetadataFullPath)
		{
			try
			{
				// Validate if the Package path is empty ?
				if (string.IsNullOrEmpty(strFullPackagePath))
				{
					Logger.LogConsole("Package path is empty.");
					Logger.Log("Package path is empty. Exiting Cmdlet processing.");
					return false;
				}

				// Get the Vhd file path.
				string strFileSystemRuntimeName = "Microsoft.PowerShell.Core\\FileSystem::";
				// PowerShell can pass provider-qualified paths. File.Exists needs the plain path,
				// so the prefix is removed before the file is checked.
				if (strFullPackagePath.StartsWith(strFileSystemRuntimeName, StringComparison.OrdinalIgnoreCase))
				{
					strFullPackagePath = strFullPackagePath.Substring(strFileSystemRuntimeName.Length);
				}

				// Validate if the Package path has a vhd file ?
				if (!File.Exists(strFullPackagePath))
				{
					Logger.LogConsole("Vhd file does not exist at : " + strFullPackagePath);
					Logger.Log("Vhd file does not exist at : " + new PathHashedSecureString(strFullPackagePath) + ". Exiting Cmdlet processing.");
					return false;
				}

				// Validate if the Package path has a vhd file ?
				string strAppPackageExtensionVhd = ".vhd";
				if (!string.Equals(Path.GetExtension(strFullPackagePath), strAppPackageExtensionVhd, StringComparison.OrdinalIgnoreCase))
				{
					Logger.LogConsole("Package is not a vhd file : " + strFullPackagePath);
					Logger.Log("Package is not a vhd file : " + new PathHashedSecureString(strFullPackagePath));
					return false;
				}

				// Get the Json file path.
				strPackageMetadataFullPath = Path.ChangeExtension(strFullPackagePath, ".json");

				// Validate if the Structure file path has a json file ?
				if (!File.Exists(strPackageMetadataFullPath))
				{
					Logger.LogConsole("Json file does not exist at : " + strPackageMetadataFullPath);
					Logger.Log("Json file does not exist at : " + new PathHashedSecureString(strPackageMetadataFullPath) + ". Exiting Cmdlet processing.");
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				Logger.LogConsole(ex.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
			}
			return false;
		}

		/// <summary>
		/// Returns String.Empty when hashing reports failure, yields 0 or throws, so callers can
		/// test for empty.
		/// </summary>
		public static string GenerateAppProductIdFromAppId(string strAppId)
		{
			try
			{
				Logger.Log("AppProductID not present in Json, so generate one for the use.");

				ulong hashCode = 0;
				if (!HashGenerator.GenerateHash(strAppId, ref hashCode) || (hashCode == 0))
				{
					Logger.Log("Failed to generate App Product Id.");
					return string.Empty;
				}

				// Decorate it for Guid look up.
				return string.Format("{0}000A9960-1C3E-5000-0000-{1:X12}{2}", "{", hashCode, "}");
			}
			catch (Exception ex)
			{
				Logger.LogConsole(ex.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns the deserialized dictionary tree, or null on any failure. The ref outputs are
		/// filled in order, so values assigned before a failure stay set in the caller.
		/// </summary>
		public static object GetPackageDetails(string strPackageMetadataFullPath, ref string strVolId, ref string strAppId, ref string strAppProductID, ref string strDiskUniqueID, ref string strAppType, ref string strName)
		{
			dynamic appPackageInfo = null;

			try
			{
				// read json file.
				string strJson = File.ReadAllText(strPackageMetadataFullPath);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				// Lifts the serializer's default length limit so large metadata files can still be
				// read.
				serializer.MaxJsonLength = int.MaxValue;
				appPackageInfo = serializer.DeserializeObject(strJson);

				// Get VolId.
				strVolId = appPackageInfo["appstack"]["volumeID"];
				Logger.Log("VolId : " + strVolId);

				// Get AppId.
				strAppId = appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["guid"];
				Logger.Log("AppId : " + strAppId);

				// Get AppName.
				if (appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"].ContainsKey("name") == true)
				{
					// name and type are optional. If the key is missing or the value is empty, the
					// caller's existing value is kept and only logged.
					if (!string.IsNullOrEmpty(appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["name"]))
					{
						strName = appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["name"];
					}
					Logger.Log("AppName : " + strName);
				}
				else
				{
					Logger.Log("Name key is missing in applicationBundle for the application.");
				}

				// Get AppType.
				if (appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"].ContainsKey("type") == true)
				{
					if (!string.IsNullOrEmpty(appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["type"]))
					{
						strAppType = appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["type"];
						// Lower-cased so callers can compare the type with lower-case literals.
						strAppType = strAppType.ToLowerInvariant();
					}
					Logger.Log("AppType : " + strAppType);
				}
				else
				{
					Logger.Log("Type key is missing in applicationBundle for the application.");
				}

				// Get AppProductID.
				if (appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"].ContainsKey("app_product_guid") == true)
				{
					// Unlike name and type, this value is not checked for emptiness. When the key
					// is missing, strAppProductID keeps its incoming value, which lets a caller
					// fall back to GenerateAppProductIdFromAppId.
					strAppProductID = appPackageInfo["appstack"]["applicationBundles"]["applicationBundle0"]["app_product_guid"];
					Logger.Log("AppProductID : " + strAppProductID);
				}

				// Get DiskUniqueID.
				strDiskUniqueID = appPackageInfo["appstack"]["disk"]["uniqueId"];
				Logger.Log("Disk UniqueId : " + strDiskUniqueID);
			}
			catch (Exception ex)
			{
				Logger.LogConsole(ex.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(ex.Message));
				appPackageInfo = null;
			}

			return appPackageInfo;
		}

		/// <summary>
		/// Expects "version;status[;payload]". For example, "1;Success;a;b" returns true with
		/// payload "a;b", while "1;Failure;x" returns false but still returns payload "x".
		/// </summary>
		public static bool ParseSvserviceResponse(string strResponse, out string strResponsePayload)
		{
			strResponsePayload = "";

			string[] payloadEleList = strResponse.Split(new char[]{';'});
			// Fewer than two fields means no status can be read, so the response is rejected
			// before any indexing.
			if (payloadEleList.Length < 2)
			{
				Logger.LogConsole("Invalid Response received from svservice: " + strResponse);
				Logger.Log("Invalid Response received from svservice : " + strResponse);
				return false;
			}

			// Check Payload Version. This should be 1.
			if (!string.Equals(payloadEleList[0], "1"))
			{
				Logger.LogConsole("Invalid version in the response from svservice: " + strResponse);
				Logger.Log("Invalid version in the response from svservice: " + strResponse);
				return false;
			}

			// Verify the status of the response.
			bool bStatus = true;
			// A non-success status does not return at once, so any payload after it is still
			// extracted and logged for the caller.
			if (!string.Equals(payloadEleList[1], "Success", StringComparison.OrdinalIgnoreCase))
			{
				Logger.LogConsole("Failure Response from svservice");
				Logger.Log("Failure Response from svservice");
				bStatus = false;
			}

			if (payloadEleList.Length >= 3)
			{
				// Fields from the third onward are joined again with ';', so semicolons inside the
				// payload survive the split.
				strResponsePayload = String.Join(";", payloadEleList, 2, payloadEleList.Length - 2);
				Logger.Log("Response from SvService : " + new AvSpecHashedSecureString(strResponsePayload));
			}

			return bStatus;
		}

		public static bool SendPayloadToSvservice(string strJson, string strCommandType, int nEnforceValue)
		{
			try
			{
				// Prepare input payload.
				string strEnforceValue = "0";
				// Any value other than 1, including negatives, is sent as "0".
				if (nEnforceValue == 1)
				{
					strEnforceValue = "1";
				}
				string strSvServiceInput = "avadirect" + ";" + "1" + ";" + strCommandType + ";" + strEnforceValue + ";";

				// Invoke svservice.
				string strResponsePayload = null;
				// The header and a hashed form of the JSON are logged before the raw JSON is
				// appended, so the plain JSON never reaches the log. The response payload is
				// ignored, and only the success flag is returned.
				Logger.Log("Send payload : " + strSvServiceInput + new AvSpecHashedSecureString(strJson));
				strSvServiceInput += strJson;
				return Utils.InvokeSvService(strSvServiceInput, out strResponsePayload);
			}
			catch (Exception exception)
			{
				// Show Error on stdout and log the details.
				Logger.LogConsole(exception.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(exception.Message));
				return false;
			}
		}

		public static bool GetPayloadFromSvservice(string strCommandType, out string strResponsePayload)
		{
			strResponsePayload = null;

			try
			{
				// Prepare input payload.
				string strSvServiceInput = "avadirect" + ";" + "1" + ";" + strCommandType + ";;;";
				Logger.Log("Send payload : " + strSvServiceInput);

				// Invoke svservice.
				return Utils.InvokeSvService(strSvServiceInput, out strResponsePayload);
			}
			catch (Exception exception)
			{
				// Show Error on stdout and log the details.
				Logger.LogConsole(exception.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(exception.Message));
				return false;
			}
		}

		public static bool InvokeSvService(string strSvServiceInput, out string strResponsePayload)
		{
			strResponsePayload = null;
			Process process = null;

			try
			{
				// Get Svservice Path.
				string strAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				DirectoryInfo parentDirectory = string.IsNullOrEmpty(strAssemblyDirectory) ? null : Directory.GetParent(strAssemblyDirectory);
				string strSvServicePath = parentDirectory?.Parent?.FullName;
				if (string.IsNullOrEmpty(strSvServicePath))
				{
					return false;
				}

				// Invoke svservice.exe
				string strSvServiceFullPath = Path.Combine(strSvServicePath, "svservice.exe");
				process = new Process();
				process.StartInfo.FileName = strSvServiceFullPath;
				process.StartInfo.Arguments = "embed";
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardInput = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.StandardOutputEncoding = Encoding.Unicode;
				process.StartInfo.WorkingDirectory = strSvServicePath;
				process.Start();
				// The request is written as UTF-16 little-endian with no byte order mark, which
				// matches the Unicode decoding set for standard output.
				var encoding = new UnicodeEncoding(false, false);
				// Disposing the writer closes the child's standard input, which marks the end of
				// the request. That has to happen before ReadToEnd, or the child could wait
				// forever for more input.
				using (var writeStream = new StreamWriter(process.StandardInput.BaseStream, encoding))
				{
					writeStream.AutoFlush = true;
					writeStream.WriteLine(strSvServiceInput);
				}
				// Output is read to the end before WaitForExit, because waiting first could block
				// if the child fills the output pipe.
				string strSvServiceOutput = process.StandardOutput.ReadToEnd();
				if (string.IsNullOrEmpty(strSvServiceOutput))
				{
					Logger.LogConsole("Failed to process AV Package. Empty Response received.");
					Logger.Log("Failed to process AV Package. Empty Response received.");
					return false;
				}
				// Wait for the process to exit.
				process.WaitForExit();

				// Validate the exit code of the process.
				// Get the exit code of the process in case of failure.
				int nProcessExitCode = process.ExitCode;
				// A nonzero exit code fails the call before the output is parsed, so
				// strResponsePayload stays null.
				if (nProcessExitCode != 0)
				{
					Logger.LogConsole("Failed to process AV Package. Exit Code : " + nProcessExitCode.ToString());
					Logger.Log("Failed to process AV Package. Exit Code : " + nProcessExitCode.ToString());
					return false;
				}
				// Parse the Response.
				return Utils.ParseSvserviceResponse(strSvServiceOutput, out strResponsePayload);
			}
			catch (Exception exception)
			{
				// Show Error on stdout and log the details.
				Logger.LogConsole(exception.Message);
				Logger.Log("Exception: " + new ExceptionHashedSecureString(exception.Message));
				return false;
			}
			finally
			{
				// Runs on every path, including the early returns, so the Process handle is always
				// released.
				process?.Dispose();
			}
		}

		/// <summary>
		/// Reads from HKEY_LOCAL_MACHINE only. outValue is 0 whenever false is returned, including
		/// when the key or value is missing or the value cannot be converted.
		/// </summary>
		public static bool GetRegConfigDWord(string strKeyPath, string strValueName, out int outValue)
		{
			outValue = 0;
			try
			{
				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(strKeyPath))
				{
					if (regKey == null)
					{
						Logger.Log("Registry key [" + strKeyPath + "] not found.");
						return false;
					}

					object keyValue = regKey.GetValue(strValueName);
					if (keyValue == null)
					{
						Logger.Log("Value Name [" + strValueName + "] Value [" + keyValue + "] not found at key path [" + strKeyPath + "]");
						return false;
					}

					// Convert.ToInt32 also accepts numeric strings. A value that is not a number
					// throws, and the catch block returns false.
					outValue = Convert.ToInt32(keyValue);
					Logger.Log("Value Name [" + strValueName + "] Value [" + keyValue + "] present at key path [" + strKeyPath + "]");
					return true;
				}
			}
			catch (Exception exception)
			{
				Logger.LogConsole(exception.Message);
				Logger.Log("Exception reading registry : " + new ExceptionHashedSecureString(exception.Message));
				return false;
			}
		}
	}
}
