/*
 * Base for cmdlets that edit group policy settings by running small PowerShell scripts against two
 * drives of the ObrotroGroupPolicy provider, one for computer and one for user settings, each
 * backed by a temporary .cab file. A caller can first load a combined blob with WriteBlob, then
 * MountDrive, then read and write settings through the typed Retrieve and Store helpers, and take
 * the changed data back with ReadBlob while still mounted. BeginProcessing loads the snap-in, and
 * EndProcessing unmounts if needed and deletes all four temporary files. The _driveMounted flag
 * enforces the order: parts may be written only before mounting and read only after.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;

namespace Obrotro.GroupPolicy.PsProvider
{
    public abstract class ConvenienceCmdletBase : PSCmdlet
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file for each Auto name. The .cab path beside it
        /// is the one the drives use, and EndProcessing deletes both.
        /// </summary>
        private readonly string _computerTempFileAuto;
        private readonly string _userTempFileAuto;
        private readonly string _computerTempFile;
        private readonly string _userTempFile;

        protected ConvenienceCmdletBase(string driveName)
        {
            DriveName = driveName;
            _computerTempFileAuto = Path.GetTempFileName();
            _computerTempFile = _computerTempFileAuto + ".cab";
            _userTempFileAuto = Path.GetTempFileName();
            _userTempFile = _userTempFileAuto + ".cab";
        }

        /// <summary>
        /// Virtual so a derived cmdlet can send these messages elsewhere. The format string and
        /// arguments are combined by String.Format before tracing.
        /// </summary>
        protected virtual void CmdletLog(String formatString, Object[] arguments)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-130 " + String.Format(formatString, arguments));
        }

        protected String DriveName { get; }

        /// <summary>
        /// Lays out an Int32 computer length, an Int32 user length, then the computer bytes and the
        /// user bytes. A .cab file that does not exist contributes zero bytes. Example: a 10-byte
        /// computer file and no user file give 4 + 4 + 10 = 18 bytes, with header lengths 10 and 0.
        /// When a .cab file exists the drive must be mounted, because ReadPartialBlob throws
        /// otherwise.
        /// </summary>
        protected byte[] ReadBlob()
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-144");
            var computerData = new byte[] { };
            var userData = new byte[] { };

            if (File.Exists(_computerTempFile))
            {
                computerData = ReadPartialBlob(_computerTempFile);
            }
            if (File.Exists(_userTempFile))
            {
                userData = ReadPartialBlob(_userTempFile);
            }
            using (var writeStream = new MemoryStream())
            using (var writeTo = new BinaryWriter(writeStream))
            {
                writeTo.Write(computerData.Length);
                writeTo.Write(userData.Length);
                writeTo.Write(computerData);
                writeTo.Write(userData);
                return writeStream.ToArray();
            }
        }

        /// <summary>
        /// Reverses ReadBlob's layout: it reads both lengths, then that many bytes for each part in
        /// order. A part whose length is zero or less is skipped, so its .cab file is neither
        /// created nor replaced. It must run before MountDrive, since WritePartialBlob throws once
        /// mounted.
        /// </summary>
        protected void WriteBlob(byte[] blob)
        {
            using (var readStream = new MemoryStream(blob))
            using (var readFrom = new BinaryReader(readStream))
            {
                var computerLength = readFrom.ReadInt32();
                var userLength = readFrom.ReadInt32();

                Log.Tracer.TraceInformation($"ConvenienceCmdletBase.cs-183 {computerLength} {userLength}");
                
                if (computerLength > 0)
                {
                    WritePartialBlob(readFrom.ReadBytes(computerLength), _computerTempFile);
                }

                if (userLength > 0)
                {
                    WritePartialBlob(readFrom.ReadBytes(userLength), _userTempFile);
                }
            }
        }

        /// <summary>
        /// Reads the whole file in one call. An IOException is logged through CmdletLog and the
        /// method returns null instead of throwing. The stream is closed in every case.
        /// </summary>
        private byte[] ReadPartialBlob(string tempFile)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-557 " + tempFile);
            if (!_driveMounted)
            {
                throw new InvalidOperationException("ReadBlob() is disallowed before the drive has been mounted.");
            }
            FileStream stream = new FileStream(tempFile, FileMode.Open);
            byte[] result = null;
            try
            {
                result = new BinaryReader(stream).ReadBytes((int)stream.Length);
            }
            catch (IOException error)
            {
                CmdletLog("Exception {0} encountered while reading current GPO blob.", new Object[] { error });
            }
            finally
            {
                stream.Close();
            }
            return result;
        }

        /// <summary>
        /// Rejects null and empty data before the mount check. FileMode.Create replaces any
        /// existing file, and an IOException while writing is logged, not rethrown.
        /// </summary>
        private void WritePartialBlob(byte[] blob, string tempFile)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-587 " + tempFile);
            if (blob == null)
            {
                throw new ArgumentNullException(nameof(blob));
            }
            if (blob.Length == 0)
            {
                throw new ArgumentException("Zero-length GPO blob not permitted.");
            }
            if (_driveMounted)
            {
                throw new InvalidOperationException("WriteBlob() is disallowed after the drive has been mounted.");
            }
            FileStream stream = new FileStream(tempFile, FileMode.Create);
            try
            {
                new BinaryWriter(stream).Write(blob);
            }
            catch (IOException error)
            {
                CmdletLog("Exception {0} encountered while writing GPO blob.", new Object[] { error });
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Both overloads discard the results. This one reaches the three-argument overload with no
        /// script arguments and the Error result type.
        /// </summary>
        protected void ExecuteWithoutResults(string script)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-205 " + script);
            ExecuteWithResults(script);
        }

        protected void ExecuteWithoutResults(string script, object[] arguments)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-232 " + script);
            ExecuteWithResults(script, arguments, PipelineResultTypes.Error);
        }

        protected Collection<PSObject> ExecuteWithResults(string script)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-246 " + script);
            return ExecuteWithResults(script, new object[] { });
        }

        /// <summary>
        /// Runs the script in the current scope (useNewScope is false), with the arguments
        /// available to it as $args. EnsureSnapin passes None, and every other caller uses Error.
        /// </summary>
        protected Collection<PSObject> ExecuteWithResults(string script, object[] arguments, PipelineResultTypes pipelineResultType = PipelineResultTypes.Error)
        {
            CmdletLog("Executing SelbeVel assistance scriptlet: {0}", new object[] { script });
            var result = InvokeCommand.InvokeScript(script, false, pipelineResultType, null, arguments);
            CmdletLog("Scriptlet produced {0} results.", new object[] { result.Count });
            return result;
        }

        private bool _driveMounted;

        /// <summary>
        /// Creates drives named DriveName plus _Computer and DriveName plus _User, each opened on
        /// its .cab file with the -Xml switch. A drive whose name already exists is left as it is.
        /// Example: DriveName Gp yields Gp_Computer and Gp_User. Calling this twice without
        /// UnmountDrive throws.
        /// </summary>
        protected void MountDrive()
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-296");
            if (_driveMounted)
            {
                throw new InvalidOperationException("Drive already mounted.");
            }

            var script = "if (-not (Get-PSDrive $args[0] -ErrorAction SilentlyContinue)) { New-PSDrive -Name $args[0] -Root \\ -PSProvider ObrotroGroupPolicy -FileGpo $args[1] -Computer -Xml }";
            ExecuteWithoutResults(script, new object[] { DriveName + "_Computer", _computerTempFile });

            script = "if (-not (Get-PSDrive $args[0] -ErrorAction SilentlyContinue)) { New-PSDrive -Name $args[0] -Root \\ -PSProvider ObrotroGroupPolicy -FileGpo $args[1] -User -Xml }";
            ExecuteWithoutResults(script, new object[] { DriveName + "_User", _userTempFile });

            _driveMounted = true;
        }

        /// <summary>
        /// Removes both drives under the names MountDrive used and clears the flag, so WriteBlob is
        /// allowed again.
        /// </summary>
        protected void UnmountDrive()
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-315");
            if (!_driveMounted)
            {
                throw new InvalidOperationException("Drive not mounted.");
            }

            var script = "Remove-PSDrive -Name $args[0]";
            ExecuteWithoutResults(script, new object[] { DriveName + "_Computer" });

            script = "Remove-PSDrive -Name $args[0]";
            ExecuteWithoutResults(script, new object[] { DriveName + "_User" });

            _driveMounted = false;
        }

        protected void EnsureSnapin(String snapinName)
        {
            CmdletLog("Loading Snapin {0}.", new object[] { snapinName });
            ExecuteWithResults("Add-PSSnapin $args[0]", new object[] { snapinName }, PipelineResultTypes.None);
        }

        /// <summary>
        /// Reads the State key, not Value: Allowed maps to true and any other state, such as
        /// Prohibited, to false. Null means the setting is NotConfigured and skipIfUnconfigured was
        /// set. With skipIfUnconfigured false, a NotConfigured setting reads as false.
        /// </summary>
        protected bool? RetrieveBooleanProperty(String propertyPath, bool skipIfUnconfigured)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-364 " + propertyPath);
            return RetrieveProperty(propertyPath, skipIfUnconfigured, "State", info => info.Value.ToString() == "Allowed") as bool?;
        }

        /// <summary>
        /// Writes State with the same word RetrieveBooleanProperty compares against.
        /// </summary>
        protected void StoreBooleanProperty(String propertyPath, bool newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-376 " + propertyPath);
            var value = (newValue ? "Allowed" : "Prohibited");
            StoreProperty(propertyPath, "State", value);
        }

        protected int? RetrieveIntegerProperty(String propertyPath, bool skipIfUnconfigured)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-393 " + propertyPath);
            return (int?)RetrieveProperty(propertyPath, skipIfUnconfigured, "Value", info => info.Value);
        }

        protected void StoreIntegerProperty(String propertyPath, int newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-405 " + propertyPath);
            StoreProperty(propertyPath, "Value", newValue);
        }

        protected String RetrieveStringProperty(String propertyPath, bool skipIfUnconfigured)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-421 " + propertyPath);
            return (string)RetrieveProperty(propertyPath, skipIfUnconfigured, "Value", info => info.Value);
        }

        protected void StoreStringProperty(String propertyPath, String newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-433 " + propertyPath);
            StoreProperty(propertyPath, "Value", newValue);
        }

        protected String RetrieveEnumerationProperty(String propertyPath, bool skipIfUnconfigured)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-455 " + propertyPath);
            return RetrieveProperty(propertyPath, skipIfUnconfigured, "Value", info => info.Value.ToString()) as string;
        }

        protected void StoreEnumerationProperty(String propertyPath, String newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-467 " + propertyPath + " " + newValue);
            StoreProperty(propertyPath, "Value", newValue);
        }

        /// <summary>
        /// propertyName is only traced. The lookup uses propertyPath alone and reads the Values
        /// key.
        /// </summary>
        protected String[] RetrieveMultistringProperty(String propertyName, String propertyPath, bool skipIfUnconfigured)
        {
            Log.Tracer.TraceInformation($"ConvenienceCmdletBase.cs-485 {propertyName} {propertyPath} {skipIfUnconfigured}");

            return (String[])RetrieveProperty(propertyPath, skipIfUnconfigured, "Values", ExtractMultistringProperty);
        }

        protected void StoreMultistringProperty(String propertyPath, String[] newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-497 " + propertyPath);
            StoreProperty(propertyPath, "Values", newValue);
        }

        /// <summary>
        /// Changes only State and does not touch the stored Value or Values.
        /// </summary>
        protected void SetUnconfigured(String propertyPath)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-507 " + propertyPath);
            ExecuteWithoutResults("Set-ItemProperty -Path $args[0] -Name State -Value NotConfigured", new object[] { propertyPath });
        }

        /// <summary>
        /// The snap-in is added before any derived ProcessRecord runs its scripts.
        /// </summary>
        protected override void BeginProcessing()
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-516");
            base.BeginProcessing();
            EnsureSnapin("Obrotro.Common.GroupPolicy");
        }

        /// <summary>
        /// Unmounts first, then deletes the .cab file and the placeholder file for both scopes.
        /// File.Delete does not throw for a missing file, and base.EndProcessing runs even if a
        /// step throws.
        /// </summary>
        protected override void EndProcessing()
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-526");
            try
            {
                if (_driveMounted)
                {
                    UnmountDrive();
                }
                CmdletLog("Attempting to delete temp file {0}", new object[] { _computerTempFile });
                File.Delete(_computerTempFile);

                CmdletLog("Attempting to delete temp file {0}", new object[] { _computerTempFileAuto });
                File.Delete(_computerTempFileAuto);

                CmdletLog("Attempting to delete temp file {0}", new object[] { _userTempFile });
                File.Delete(_userTempFile);

                CmdletLog("Attempting to delete temp file {0}", new object[] { _userTempFileAuto });
                File.Delete(_userTempFileAuto);
            }
            finally
            {
                base.EndProcessing();
            }
        }

        /// <summary>
        /// Runs Get-ItemProperty on the path and uses the first result. It returns null only when
        /// State is NotConfigured and skipIfUnconfigured is true. Example: NotConfigured with skip
        /// true gives null, and with skip false the key is still passed to the importer.
        /// </summary>
        private object RetrieveProperty(String propertyPath, bool skipIfUnconfigured, String key, Func<PSPropertyInfo, object> importer)
        {
            Log.Tracer.TraceInformation($"ConvenienceCmdletBase.cs-649 {propertyPath} {skipIfUnconfigured} {key}");

            var results = ExecuteWithResults("Get-ItemProperty -Path $args[0]", new object[] { propertyPath }, PipelineResultTypes.Error);
            var result = results[0];
            if (result.Properties["State"].Value.ToString() != "NotConfigured" || !skipIfUnconfigured)
            {
                return importer(result.Properties[key]);
            }
            return null;
        }

        /// <summary>
        /// The key and value travel as $args[1] and $args[2], so they are never spliced into the
        /// script text.
        /// </summary>
        private void StoreProperty<T>(String propertyPath, String key, T newValue)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-680 " + propertyPath + " " + key);
            ExecuteWithoutResults("Set-ItemProperty -Path $args[0] -Name $args[1] -Value $args[2]", new object[] { propertyPath, key, newValue });
        }

        /// <summary>
        /// Expects the property value to be a Collection&lt;string&gt; and copies it into a new
        /// array of the same length.
        /// </summary>
        private static string[] ExtractMultistringProperty(PSPropertyInfo info)
        {
            Log.Tracer.TraceInformation("ConvenienceCmdletBase.cs-694 " + info.Name);
            var collection = (Collection<string>)info.Value;
            var values = new string[collection.Count];
            for (var i = 0; i < collection.Count; i++)
            {
                values[i] = collection[i];
            }
            return values;
        }
    }
}
