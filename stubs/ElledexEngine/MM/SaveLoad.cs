// Stand-in for the studio framework's save system (MM.SaveLoad), written from the hub scripts'
// calls: progression data by key, kept as JSON in one file under Application.persistentDataPath,
// read when the manager wakes and written by SaveProgressionToStorage (on quit once enabled).
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LB_Utility.Singletons;
using UnityEngine;

namespace MM.SaveLoad
{
    public class SaveLoadManager : MonoBehaviourSingleton<SaveLoadManager>
    {
        private const string ksFileName = "progression.json";
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

        private JsonObject m_progressionData = new JsonObject();

        /// <summary>Raised before the progression data is written, so owners can put in their latest values.</summary>
        public static event Action OnBeforeSaveProgressionToStorage;

        private static string strFilePath => Path.Combine(Application.persistentDataPath, ksFileName);

        protected override void Awake()
        {
            base.Awake();
            if (File.Exists(strFilePath))
            {
                m_progressionData = JsonNode.Parse(File.ReadAllText(strFilePath)).AsObject();
            }
        }

        public void EnableOnApplicationQuitAutoSave()
        {
            Application.quitting -= SaveProgressionToStorage;
            Application.quitting += SaveProgressionToStorage;
        }

        public void SaveProgressionData<T>(string _strKey, T _value)
        {
            m_progressionData[_strKey] = JsonSerializer.SerializeToNode(_value, s_jsonOptions);
        }

        public T LoadProgressionDataWithKey<T>(string _strKey, T _defaultValue)
        {
            return m_progressionData.TryGetPropertyValue(_strKey, out JsonNode node) && node != null ? node.Deserialize<T>(s_jsonOptions) : _defaultValue;
        }

        public void SaveProgressionToStorage()
        {
            OnBeforeSaveProgressionToStorage?.Invoke();
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(strFilePath, m_progressionData.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        private void OnDestroy()
        {
            Application.quitting -= SaveProgressionToStorage;
        }
    }
}
