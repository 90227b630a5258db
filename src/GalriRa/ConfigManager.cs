/*
 * Builds the settings dictionary RTDServer starts from. readConfig reads a properties file one
 * directory above the assembly's folder, then reads the built-in rtdSetting defaults, then merges
 * them so the file's value wins for each key the defaults also define. Values are strings, except
 * comma-separated port lists, which become List<string>. The merged result is kept in the configs
 * field of the process-wide instance and returned by reference.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace GalriRa
{
    class ConfigManager
    {
        protected readonly LogWriter logger = LogWriter.getInstance();
        /// <summary>
        /// Holds the merged result of the last fillMissedConfigs call; readConfig returns this same
        /// object.
        /// </summary>
        private Dictionary<string, object> configs = new Dictionary<string, object>();
        public static ConfigManager instance = null;

        public static ConfigManager getInstance()
        {
            if (instance == null) instance = new ConfigManager();
            return instance;
        }

        ConfigManager()
        {

        }

        /// <summary>
        /// Parses key=value lines, skipping lines without "=" and trimming keys and values. Returns
        /// null when the file cannot be read, and fillMissedConfigs then takes the defaults
        /// wholesale.
        /// </summary>
        public Dictionary<string, object> readHVSystemConfig()
        {
            Dictionary<string, object> hvConfigs = new Dictionary<string,object>();
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The config file sits in the parent of the assembly's folder; backslashes become
            // forward slashes before the file name is appended.
            string parentPath = Path.GetDirectoryName(exePath).Replace("\\", "/");
            string configPath = parentPath + "/systemCfg.properties";
            logger.Log("System Config : " + configPath);

            try
            {
                string line;
                StreamReader sr = new StreamReader(configPath);

                while ((line = sr.ReadLine()) != null)
                {
                    if (line.IndexOf("=") == -1)
                    {
                        continue;
                    }

                    string[] keyValue = line.Split(new[] { "=" }, StringSplitOptions.None);
                    // A line with a second "=" is skipped too.
                    if (keyValue.Length != 2)
                    {
                        continue;
                    }

                    string key = keyValue[0].Trim();
                    string value = keyValue[1].Trim();

                    logger.Log("key : " + key + " value : " + value);

                    // RTDPorts keeps only entries that parse as int, e.g. "10, x ,11" gives
                    // ["10","11"]; if none parse, the key is left out so the default port list
                    // survives the merge.
                    if (key.Equals("RTDPorts"))
                    {
                        string[] ports = keyValue[1].Trim().Split(new[] { "," }, StringSplitOptions.None);
                        List<string> p = new List<string>();
                        foreach(string port in ports)
                        {
                            int po;
                            if (int.TryParse(port.Trim(), out po))
                            {
                                p.Add(port.Trim());
                            }
                        }

                        if (p.Count > 0)
                        {
                            hvConfigs[key] = p;
                        }
                    }
                    else
                    {
                        // A repeated key keeps the last value seen in the file.
                        hvConfigs[key] = value;
                    }
                }

                sr.Close();
            }
            catch (IOException)
            {
                logger.Log("file not found");
                return null;
            }

            return hvConfigs;
        }

        /// <summary>
        /// Any default containing a comma is split into a trimmed List&lt;string&gt;, otherwise the
        /// raw DefaultValue is kept; loadProperty relies on this to receive RTDPorts as a list.
        /// </summary>
        public Dictionary<string, object> readDefaultConfig()
        {
            Dictionary<string, object> defaultConfig = new Dictionary<string, object>();

            foreach (SettingsProperty prop in rtdSetting.Default.Properties)
            {
                defaultConfig[prop.Name] = prop.DefaultValue;

                if (prop.DefaultValue.ToString().IndexOf(",") != -1)
                {
                    string[] ports = prop.DefaultValue.ToString().Trim().Split(new[] { "," }, StringSplitOptions.None);
                    List<string> p = new List<string>();
                    foreach (string port in ports)
                    {
                        p.Add(port.Trim());                        
                    }

                    defaultConfig[prop.Name] = p;
                }
                else
                {
                    defaultConfig[prop.Name] = prop.DefaultValue;    
                }
                
                logger.Log("dkey : " + prop.Name + " dvalue : " + prop.DefaultValue);
            }

            return defaultConfig;
        }

        /// <summary>
        /// Only keys present in the defaults reach configs, so a key found only in the file is
        /// dropped: defaults {A:1,B:2} and file {B:9,C:3} give {A:1,B:9}.
        /// </summary>
        public void fillMissedConfigs(Dictionary<string, object> defaultConfigs, Dictionary<string, object> systemConfigs)
        {
            configs.Clear();
            if(systemConfigs == null)
            {
                // With no file, the defaults dictionary itself becomes configs rather than a copy.
                configs = defaultConfigs;
                return;
            }

            foreach (KeyValuePair<string, object> pair in defaultConfigs)
            {
                if (!systemConfigs.ContainsKey(pair.Key))
                {
                    configs[pair.Key] = pair.Value;                  
                }
                else
                {
                    configs[pair.Key] = systemConfigs[pair.Key];
                }
            }
        }

        /// <summary>
        /// Each call rereads both sources and replaces configs.
        /// </summary>
        public Dictionary<string, object> readConfig()
        {
            Dictionary<string, object> hvConfigs = readHVSystemConfig();
            Dictionary<string, object> defaultConfigs = readDefaultConfig();
            fillMissedConfigs(defaultConfigs, hvConfigs);
            return configs;
        }

    }
}
