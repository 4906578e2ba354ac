// Stand-in for Unity's UnityEngine.SceneManagement: scenes, their root objects and scene loading at the end of the frame.
// The stand-in holds no scene contents: a scene's objects are made by the game's builder of that scene,
// TopDownActionRPG.Scenes.<SceneName>Scene.Build(), run in Edit Mode as reading the scene file.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public string name => SceneManager.Data(m_Handle)?.Name;

        public int buildIndex => SceneManager.Data(m_Handle)?.BuildIndex ?? -1;

        public bool IsValid() => SceneManager.Data(m_Handle)?.Loaded == true;

        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            List<GameObject> roots = new List<GameObject>();
            foreach (Transform root in Transform.Roots)
                if (root.m_GameObject.m_Scene == m_Handle) roots.Add(root.m_GameObject);
            return roots.ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene scene && Equals(scene);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal string Name;
            internal int BuildIndex;
            internal bool Loaded;
        }

        private static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        private static readonly List<int> loaded = new List<int>();
        private static readonly List<(string name, AsyncOperation operation)> pending = new List<(string, AsyncOperation)>();
        // With no build settings, a scene's build index is its place among the scene names loaded so far.
        private static readonly List<string> buildList = new List<string>();
        private static int s_NextHandle, s_DontDestroy;

        // Scene of new objects; 0 (no scene) until the first scene loads, whose objects those become.
        internal static int ActiveHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildList.Count)
            {
                Debug.LogError($"Scene with build index {sceneBuildIndex} couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            LoadScene(buildList[sceneBuildIndex]);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Cannot load scene: Invalid scene name (empty string) and invalid build index -1");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            pending.Add((sceneName, operation));
            return operation;
        }

        internal static SceneData Data(int handle) => scenes.TryGetValue(handle, out SceneData data) ? data : null;

        internal static int DontDestroyHandle()
        {
            if (s_DontDestroy == 0)
            {
                s_DontDestroy = ++s_NextHandle;
                scenes[s_DontDestroy] = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
            }
            return s_DontDestroy;
        }

        // The scene loads queued this frame, in order; true when any ran.
        internal static bool LoadPending()
        {
            if (pending.Count == 0) return false;
            (string name, AsyncOperation operation)[] loads = pending.ToArray();
            pending.Clear();
            foreach ((string name, AsyncOperation operation) in loads)
            {
                LoadNow(name);
                operation.Complete();
            }
            return true;
        }

        // Single mode: the loaded scenes' objects (not those kept by DontDestroyOnLoad) are destroyed, sceneUnloaded
        // is raised for each, then the new scene becomes active, its builder makes its objects (a scene with no
        // builder loads empty), their Awake and OnEnable run, and sceneLoaded is raised.
        internal static void LoadNow(string sceneName)
        {
            foreach (int handle in loaded.ToArray())
            {
                Scene old = new Scene(handle);
                foreach (GameObject root in old.GetRootGameObjects()) Lifecycle.DestroyNow(root);
                scenes[handle].Loaded = false;
                loaded.Remove(handle);
                if (ActiveHandle == handle) ActiveHandle = 0;
                PlayerLoopHost.Raise(sceneUnloaded, old);
            }
            if (!buildList.Contains(sceneName)) buildList.Add(sceneName);
            int created = ++s_NextHandle;
            scenes[created] = new SceneData { Name = sceneName, BuildIndex = buildList.IndexOf(sceneName), Loaded = true };
            loaded.Add(created);
            foreach (Transform root in Transform.Roots)
                if (root.m_GameObject.m_Scene == 0) root.m_GameObject.SetSceneRecursive(created);
            ActiveHandle = created;
            Build(sceneName);
            List<GameObject> objects = new List<GameObject>();
            foreach (GameObject go in Transform.HierarchyOrder())
                if (go.m_Scene == created) objects.Add(go);
            Lifecycle.AwakeLoaded(objects);
            PlayerLoopHost.Raise(sceneLoaded, new Scene(created), LoadSceneMode.Single);
        }

        private static void Build(string sceneName)
        {
            MethodInfo build = GameMethod("TopDownActionRPG.Scenes." + sceneName + "Scene", "Build");
            if (build == null) return;
            try { Lifecycle.InEditMode(() => build.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null)); }
            catch (Exception exception) { Debug.LogUnhandled(exception); }
        }

        // A public static method without parameters of a type of the game's, or null.
        internal static MethodInfo GameMethod(string typeName, string methodName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName, false);
                MethodInfo method = type?.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        internal static void Reset()
        {
            scenes.Clear();
            loaded.Clear();
            pending.Clear();
            buildList.Clear();
            s_DontDestroy = ActiveHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
