// Stand-in for the game (UI, UI.Upgrades, Scenes: dialogues, the upgrade shop panel and its elements, the game scene), written from this plug-in's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Characters.Gear.Upgrades;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    // A panel that opens (becomes active), closes and moves the UI focus.
    public class Dialogue : MonoBehaviour
    {
        public Selectable focused { get; private set; }

        public virtual void Open() { gameObject.SetActive(true); }
        public virtual void Close() { gameObject.SetActive(false); }

        public void Focus(Selectable target)
        {
            focused = target;
            if (target != null) target.Select();
        }
    }

    public class UIManager : MonoBehaviour
    {
        public UI.Upgrades.Panel upgradeShop;
    }
}

namespace UI.Upgrades
{
    // The upgrade shop panel: opening it rebuilds its container's elements from the shop's line-up and focuses the default one.
    public class Panel : UI.Dialogue
    {
        public UpgradableContainer container;

        public override void Open()
        {
            base.Open();
            container.CreateElements();
            var first = container.GetDefaultFocusTarget();
            if (first != null) Focus(first.selectable);
        }
    }

    // The grid of shop entries: one UpgradeElement child per listed reference.
    public class UpgradableContainer : MonoBehaviour
    {
        [SerializeField] internal Panel _panel;
        readonly List<UpgradeElement> elements = new List<UpgradeElement>();

        public IReadOnlyList<UpgradeElement> currentElements => elements;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateElements()
        {
            foreach (var old in elements)
            {
                if (old == null) continue;
                old.transform.SetParent(null, false);
                Destroy(old.gameObject);
            }
            elements.Clear();
            foreach (var reference in LineUp())
            {
                var go = new GameObject(reference.name);
                go.transform.SetParent(transform, false);
                var element = go.AddComponent<UpgradeElement>();
                element.Set(reference);
                elements.Add(element);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpgradeElement GetDefaultFocusTarget() =>
            elements.FirstOrDefault(e => e != null && e.gameObject.activeSelf && e.selectable.interactable);

        static IEnumerable<UpgradeResource.Reference> LineUp() => Singletons.Singleton<UpgradeShop>.Instance.lineUp.Where(r => r != null);
    }

    public class UpgradeElement : MonoBehaviour
    {
        public UpgradeResource.Reference reference;
        public Selectable selectable;

        public void Set(UpgradeResource.Reference reference)
        {
            this.reference = reference;
            if (selectable == null) selectable = gameObject.AddComponent<Selectable>();
        }
    }
}

namespace Scenes
{
    public class Scene<T> : MonoBehaviour where T : Scene<T>
    {
        public static T instance;
        protected virtual void Awake() { instance = (T)this; }
        protected virtual void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    }

    // The game scene. Adding it builds its UI: UI (UIManager) > UpgradeShop (Panel, closed) > Abilities (UpgradableContainer + GridLayoutGroup).
    public class GameBase : Scene<GameBase>
    {
        public UI.UIManager uiManager;

        protected override void Awake()
        {
            base.Awake();
            var ui = new GameObject("UI");
            ui.transform.SetParent(transform, false);
            uiManager = ui.AddComponent<UI.UIManager>();
            var shop = new GameObject("UpgradeShop");
            shop.transform.SetParent(ui.transform, false);
            var panel = shop.AddComponent<UI.Upgrades.Panel>();
            var grid = new GameObject("Abilities");
            grid.transform.SetParent(shop.transform, false);
            grid.AddComponent<GridLayoutGroup>();
            panel.container = grid.AddComponent<UI.Upgrades.UpgradableContainer>();
            panel.container._panel = panel;
            uiManager.upgradeShop = panel;
            shop.SetActive(false);
        }
    }
}
