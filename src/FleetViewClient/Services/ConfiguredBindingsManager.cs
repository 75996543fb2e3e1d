/*
 * Holds the editable set of tag bindings and the Config they are saved with, and loads and exports
 * them as JSON. Each binding is kept twice: in a dictionary keyed by DataTagName for lookup, and
 * in an ObservableCollection that keeps insertion order and raises change notifications. Add,
 * remove and rename update both. Tag names are dotted paths, and each rename method rewrites one
 * segment and re-keys the dictionary.
 */
using IOServerConnection;
using FMSLib.Bindings;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using FMSLib.Models;
using System;
using FleetViewClient.Helper;
using CloudApiClient;

namespace FleetViewClient.Services
{
    public class ConfiguredBindingsManager
    {
        private Dictionary<string, ConfiguredBinding> bindings;
        private ObservableCollection<ConfiguredBinding> bindingsList;
        public Config config;
        private ApiClient apiClient;

        public ConfiguredBindingsManager()
        {
            resetBinding();
        }

        public void resetBinding()
        {
            // Replaces the client and config as well as both collections, whereas RemoveAllBinding
            // replaces only the collections; the new config's single server slot is null.
            this.bindings = new Dictionary<string, ConfiguredBinding>();
            this.bindingsList = new ObservableCollection<ConfiguredBinding>();
            this.apiClient = new ApiClient();
            this.config = new Config { Bindings = new List<ConfiguredBinding>(), VesselId = 0, Servers = new DcomConnectionInfo[1] };
        }

        public void ExportBindingsToFile(string filePath)
        {
            Stream myStream;
            // FilterIndex is 1-based, so 2 preselects the second filter; the suggested name is the
            // vessel name plus _fms.json.
            var saveFileDialog = new SaveFileDialog()
            {
                Filter = "json files (*.json)|*.json|All files (*.*)|*.json",
                FilterIndex = 2,
                FileName = $"{this.config.VesselName}_fms.json",
                RestoreDirectory = true,
            };

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // OpenFile creates or truncates the chosen file; the stream is closed at once,
                // before SaveBindingsToFile writes to that path.
                if ((myStream = saveFileDialog.OpenFile()) != null)
                {
                    myStream.Close();
                    this.SaveBindingsToFile(saveFileDialog.FileName, true);
                }
            }
        }

        public void LoadBindingsFromFile(string filePath, bool isGetTagsOnly = false)
        {
            Config config = new Config();
            try
            {
                
                // Null JSON values and unknown properties are skipped instead of failing the read,
                // so absent values keep Config's defaults.
                var setting = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                var jsonString = File.ReadAllText(filePath);
                config = JsonConvert.DeserializeObject<Config>(jsonString, setting);
                
                if (config == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                // Any read or parse failure, or a null result, falls back to a config with one
                // placeholder server and no bindings.
                config = new Config { Bindings = new List<ConfiguredBinding>(), VesselId = 0, Servers = new DcomConnectionInfo[1] };
                config.Servers[0] = new DcomConnectionInfo { PcName = "192.168.1.101", ProgramId = "MegaGuardEs.IOServer" };
            }

            if (!isGetTagsOnly) 
            {
                this.config = config;
            }

            List<ConfiguredBinding> binding = config.Bindings.ToList();
            // These are added on top of the bindings already held, and AddBinding drops any whose
            // tag name is already present, so the first occurrence wins.
            binding.ForEach(b => this.AddBinding(b));
        }

        public int SaveBindingsToFile(string filePath, bool saveOnly)
        {
            config.Bindings = bindingsList;
            return BindingHelper.SaveBindingsToFile(config, apiClient, filePath, saveOnly);
        }

        public string GetTokenString()
        {
            return this.config.Token;
        }

        public ObservableCollection<ConfiguredBinding> GetBindings()
        {
            return this.bindingsList;
        }

        public ConfiguredBinding GetBinding(string attribute)
        {
            // Throws KeyNotFoundException when no binding has exactly this tag name.
            return this.bindings[attribute];
        }

        public void AddBinding(ConfiguredBinding binding)
        {
            // The default comparer is case-sensitive, so tags that differ only in case are both
            // kept.
            if (this.bindings.ContainsKey(binding.DataTagName))
            {
                return;
            }

            this.bindingsList.Add(binding);
            this.bindings[binding.DataTagName] = binding;
        }

        public void RemoveBinding(ConfiguredBinding binding)
        {
            this.bindingsList.Remove(binding);
            this.bindings.Remove(binding.DataTagName);
        }

        public void RemoveAllBinding()
        {
            // Creates new objects instead of clearing, so a collection returned earlier by
            // GetBindings keeps its old contents.
            this.bindings = new Dictionary<string, ConfiguredBinding>();
            this.bindingsList = new ObservableCollection<ConfiguredBinding>();
        }

        public void RenameType(string oldName, string newName)
        {
            // Matches oldName plus a dot. For example, oldName Engine and newName Gen turn
            // Engine.Main.Rpm into Gen.Main.Rpm but leave EngineRoom.Rpm alone.
            var matchedBindings = this.bindingsList.Where(b => b.DataTagName.StartsWith(oldName + "."));
            foreach (var binding in matchedBindings)
            {
                var attribute = binding.DataTagName;
                var attributeParts = attribute.Split('.');
                attributeParts[0] = newName;
                var newAttribute = String.Join(".", attributeParts);
                binding.DataTagName = newAttribute;
                this.bindings[newAttribute] = binding;
                this.bindings.Remove(attribute);
            }
        }

        public void RenameBinding(string oldName, string newName, bool isParentNode)
        {
            if (isParentNode)
            {
                // Replaces the second segment of each tag under the prefix and sets Namespace. For
                // example, oldName Engine.Main and newName Aux turn Engine.Main.Rpm into
                // Engine.Aux.Rpm.
                var matchedBindings = this.bindingsList.Where(b => b.DataTagName.StartsWith(oldName + "."));
                foreach (var binding in matchedBindings)
                {
                    var attribute = binding.DataTagName;
                    var attributeParts = attribute.Split('.');
                    attributeParts[1] = newName;
                    var newAttribute = String.Join(".", attributeParts);
                    binding.DataTagName = newAttribute;
                    binding.Namespace = newName;
                    this.bindings[newAttribute] = binding;
                    this.bindings.Remove(attribute);
                }
            }
            else
            {
                // Proceeds when the name differs from oldName ignoring case and either contains a
                // dot or oldName is a key ignoring case. It then replaces the last segment, so Rpm
                // renamed to Speed turns Engine.Main.Rpm into Engine.Main.Speed.
                if (this.IsExistBindingName(oldName, newName, oldName))
                {
                    var matchedBindings = this.bindingsList.Where(b => b.DataTagName == oldName);
                    var binding = matchedBindings.First();
                    var attribute = oldName;
                    var attributeParts = attribute.Split('.');
                    attributeParts[attributeParts.Length - 1] = newName;
                    binding.DataTagName = String.Join(".", attributeParts);
                    this.bindings[binding.DataTagName] = binding;
                    this.bindings.Remove(attribute);
                }
            }
        }

        public bool IsExistBindingNamespace(string shortName, string fullNamespace, string oldName)
        {
            // Keeping the same name, ignoring case, gives false, and a short name containing a dot
            // gives true.
            if (string.Equals(oldName, shortName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (shortName.Contains('.'))
            {
                return true;
            }

            // The check for a dot after the prefix makes Engine.Aux match engine.aux.Rpm but not
            // Engine.Auxiliary.Rpm; a binding whose Namespace equals shortName exactly also
            // counts.
            return this.bindingsList.Any(b => 
                (b.DataTagName.StartsWith(fullNamespace, StringComparison.OrdinalIgnoreCase) && b.DataTagName[fullNamespace.Length] == '.') || b.Namespace == shortName
            );
        }

        public bool IsExistBindingName(string attribute, string shortName, string oldName)
        {
            if (oldName.Equals(shortName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (shortName.Contains('.'))
            {
                return true;
            }
            return this.bindings.Keys.Any(b => 
               b.Equals(attribute, StringComparison.OrdinalIgnoreCase)
            );
        }

        public string GetVesselId()
        {
            return this.config.VesselId.ToString();
        }
    }
}
