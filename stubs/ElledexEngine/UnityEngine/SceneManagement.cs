// Stand-in for UnityEngine.SceneManagement: scenes as lists of objects. A scene's content is the
// code registered for it with AddSceneToBuild (stand-in only; Unity reads scene files); a load
// finishes on the next frame, after which its objects get Awake.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData m_data;

        internal Scene(SceneData _data)
        {
            m_data = _data;
        }

        public string name => m_data?.m_strName;

        public bool Equals(Scene _other) => ReferenceEquals(m_data, _other.m_data);
        public override bool Equals(object _other) => _other is Scene other && Equals(other);
        public override int GetHashCode() => m_data?.GetHashCode() ?? 0;
        public static bool operator ==(Scene _a, Scene _b) => _a.Equals(_b);
        public static bool operator !=(Scene _a, Scene _b) => !_a.Equals(_b);
        public override string ToString() => name;
    }

    internal sealed class SceneData
    {
        public string m_strName;
        public readonly List<GameObject> m_liObjects = new List<GameObject>();
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_dictBuildScenes = new Dictionary<string, Action>();
        private static readonly List<SceneData> s_liLoadedScenes = new List<SceneData>();
        private static readonly Queue<(string, Action<Scene>)> s_queueLoads = new Queue<(string, Action<Scene>)>();
        private static SceneData s_buildingScene;
        private static SceneData s_activeScene;

        /// <summary>Stand-in only: the code that creates a scene's objects and sets their fields.</summary>
        public static void AddSceneToBuild(string _strName, Action _build) => s_dictBuildScenes[_strName] = _build;

        public static Scene[] LoadedScenes => s_liLoadedScenes.Select(data => new Scene(data)).ToArray();

        public static void LoadSceneAsync(string _strName, Action<Scene> _onLoaded = null)
        {
            if (!s_dictBuildScenes.ContainsKey(_strName))
            {
                throw new ArgumentException($"Scene '{_strName}' is not in the build.");
            }
            s_queueLoads.Enqueue((_strName, _onLoaded));
        }

        public static void UnloadScene(Scene _scene)
        {
            if (_scene.m_data == null || !s_liLoadedScenes.Remove(_scene.m_data))
            {
                return;
            }
            foreach (GameObject gameObject in _scene.m_data.m_liObjects.ToArray())
            {
                Object.Destroy(gameObject);
            }
            if (s_activeScene == _scene.m_data)
            {
                s_activeScene = s_liLoadedScenes.FirstOrDefault();
            }
        }

        public static void SetActiveScene(Scene _scene) => s_activeScene = _scene.m_data;

        public static void MoveGameObjectToScene(GameObject _gameObject, Scene _scene)
        {
            RemoveFromScene(_gameObject);
            _scene.m_data.m_liObjects.Add(_gameObject);
            _gameObject.scene = _scene;
        }

        internal static IEnumerable<GameObject> AllObjects => s_liLoadedScenes.SelectMany(data => data.m_liObjects).ToArray();

        internal static void AddToScene(GameObject _gameObject)
        {
            SceneData target = s_buildingScene ?? s_activeScene;
            if (target == null)
            {
                target = s_activeScene = new SceneData { m_strName = "Untitled" };
                s_liLoadedScenes.Add(target);
            }
            target.m_liObjects.Add(_gameObject);
            _gameObject.scene = new Scene(target);
        }

        internal static void RemoveFromScene(GameObject _gameObject) => _gameObject.scene.m_data?.m_liObjects.Remove(_gameObject);

        internal static void CompleteLoads()
        {
            for (int i = s_queueLoads.Count; i > 0; i--)
            {
                (string strName, Action<Scene> onLoaded) = s_queueLoads.Dequeue();
                SceneData data = new SceneData { m_strName = strName };
                s_liLoadedScenes.Add(data);
                s_activeScene ??= data;
                s_buildingScene = data;
                try
                {
                    EngineLoop.BuildScene(s_dictBuildScenes[strName]);
                }
                finally
                {
                    s_buildingScene = null;
                }
                onLoaded?.Invoke(new Scene(data));
            }
        }

        internal static void UnloadAll()
        {
            foreach (SceneData data in s_liLoadedScenes.ToArray())
            {
                UnloadScene(new Scene(data));
            }
            s_queueLoads.Clear();
            s_activeScene = null;
        }
    }
}
