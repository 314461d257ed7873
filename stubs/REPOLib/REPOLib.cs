// Stand-in for REPOLib's enemy registration: EnemyContent keeps its setup and spawn objects private, and
// Enemies.RegisterEnemy puts the setup into the enemy director's list for its EnemyParent.difficulty and
// its spawn objects where the level can spawn them (LevelGenerator.SpawnablePrefabs, by name).
using System.Collections.Generic;
using System.Linq;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new List<GameObject>();

        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static readonly List<EnemySetup> RegisteredEnemies = new List<EnemySetup>();

        public static void RegisterEnemy(EnemyContent content)
        {
            var setup = content.Setup;
            if (setup == null || content.SpawnObjects.Count == 0) return;
            // The setup spawns what the content names, and the level can find each by its name.
            setup.spawnObjects = content.SpawnObjects.Select(o => (PrefabRef)new PrefabRef<GameObject> { Prefab = o }).ToList();
            foreach (var o in content.SpawnObjects) LevelGenerator.SpawnablePrefabs[o.name] = o;
            var parent = content.SpawnObjects.Select(o => o.GetComponent<EnemyParent>()).FirstOrDefault(p => p);
            var director = EnemyDirector.instance;
            if (director != null && parent != null)
            {
                var list = parent.difficulty == EnemyParent.Difficulty.Difficulty3 ? director.enemiesDifficulty3
                    : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2 : director.enemiesDifficulty1;
                list.Add(setup);
            }
            RegisteredEnemies.Add(setup);
        }
    }
}
