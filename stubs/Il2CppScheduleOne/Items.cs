// Stand-in for Schedule I's item framework (Il2CppScheduleOne): item definitions, products
// and packaging, item instances and slots, the item registry, and the game's singletons.
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum ELegalStatus { Legal = 0, ControlledSubstance = 1 }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }

    public abstract class NetworkSingleton<T> : MonoBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; private set; }
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public enum EItemCategory { Product, Packaging, Growing, Tools, Consumable, Equipment, Ingredient }

    public class ItemDefinition : ScriptableObject
    {
        public string ID { get; set; }
        public EItemCategory Category { get; set; }
        public ELegalStatus legalStatus { get; set; }
    }

    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition { get; set; }
        public int Quantity { get; set; } = 1;
        public string ID => Definition?.ID;
    }

    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance { get; set; }
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Weed, Methamphetamine, Cocaine, MDMA, Shroom, Heroin }

    public class ProductDefinition : ItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<EDrugType> DrugTypes { get; set; } = new();
        public EDrugType DrugType => DrugTypes[0];
    }

    public class ProductItemInstance : ItemInstance
    {
        public Packaging.PackagingDefinition AppliedPackaging { get; set; }
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    public enum EStealthLevel { None, Low, Medium, High }

    public class PackagingDefinition : ItemDefinition
    {
        public EStealthLevel StealthLevel { get; set; }
        public int Quantity { get; set; } = 1;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition the game knows.</summary>
    public class Registry : DevUtilities.Singleton<Registry>
    {
        private readonly Il2CppSystem.Collections.Generic.List<ItemDefinition> _items = new();
        public void AddToRegistry(ItemDefinition item) => _items.Add(item);
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems() => new(_items);
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour
    {
        public string StorageEntityName { get; set; }
        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new();
    }
}
