/*
 * Runs a placed crop. Its growth state lives in the network object: a mask of ripe slots, a due
 * tick and a pause tick. The owner advances growth once a second, and every client redraws its
 * slots from the mask. Picks and uproots are sent as RPCs and checked again on the owner. One
 * CropTarget per slot forwards hovering and interaction to the crop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Arboriculteur
{
    internal sealed class PlantedCrop : MonoBehaviour
    {
        /// <summary>
        /// Only crops with a valid view join this set, in Start. OnDestroy removes them.
        /// SpacingProblem reads it.
        /// </summary>
        internal static readonly HashSet<PlantedCrop> ActiveCrops = [];
        private const string MaskKey = "arboriculteur.mask";
        private const string DueKey = "arboriculteur.due";
        private const string PauseKey = "arboriculteur.pause";
        private const string PickRpc = "Arboriculteur_Pick";
        private const string UprootRpc = "Arboriculteur_Uproot";

        /// <summary>
        /// Index into Catalog.Crops.
        /// </summary>
        public int CropIndex;
        public ItemDrop HarvestItem;
        public EffectList HarvestEffect;
        public CropTarget[] Targets;

        private ZNetView view;
        /// <summary>
        /// int.MinValue never matches a real mask, so the first ShowMask always applies.
        /// </summary>
        private int displayedMask = int.MinValue;

        internal CropSpec Spec => Catalog.Crops[CropIndex];

        private void Start()
        {
            view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;

            view.Register<int>(PickRpc, OnPick);
            view.Register(UprootRpc, OnUproot);
            ActiveCrops.Add(this);
            ShowMask(view.GetZDO().GetInt(MaskKey));
            // The random start staggers the one-second ticks across crops.
            InvokeRepeating(nameof(Tick), Random.Range(0.1f, 0.9f), 1f);
        }

        private void OnDestroy() => ActiveCrops.Remove(this);

        private void Tick()
        {
            if (!view.IsValid() || ZNet.instance == null || EnvMan.instance == null) return;
            ZDO zdo = view.GetZDO();
            // Only the owner writes growth. UpdateGrowth may destroy the view, hence the second
            // validity check.
            if (view.IsOwner()) UpdateGrowth(zdo, ZNet.instance.GetTime().Ticks);
            if (view.IsValid()) ShowMask(zdo.GetInt(MaskKey));
        }

        /// <summary>
        /// Mask 0 means growing. On the first tick with no due time, due is set FirstDays ahead. An
        /// unsuitable site stores the pause time once and halts growth. When the site becomes
        /// suitable again, due moves later by the paused span. When due passes, mushrooms ripen in
        /// 1 to Targets.Length slots and other crops in one.
        /// </summary>
        private void UpdateGrowth(ZDO zdo, long now)
        {
            int mask = zdo.GetInt(MaskKey);
            if (mask == CropCycle.Finished)
            {
                view.Destroy();
                return;
            }

            long due = zdo.GetLong(DueKey);
            if (due == 0)
            {
                due = now + Days(Spec.FirstDays);
                zdo.Set(DueKey, due);
            }

            long pausedAt = zdo.GetLong(PauseKey);
            if (CropPlacement.SiteProblem(Spec, transform.position) != null)
            {
                if (pausedAt == 0) zdo.Set(PauseKey, now);
                return;
            }

            if (pausedAt > 0) { due = CropCycle.Resume(due, now, pausedAt); zdo.Set(DueKey, due); zdo.Set(PauseKey, 0L); }
            if (mask == 0 && now >= due)
            {
                int count = Spec.IsMushroom ? Random.Range(1, Targets.Length + 1) : 1;
                zdo.Set(MaskKey, CropCycle.ReadyMask(count));
            }
        }

        /// <summary>
        /// Shows ripe slots, and slot 0 as the young plant while the mask is 0. Finished (-1) hides
        /// every slot.
        /// </summary>
        private void ShowMask(int mask)
        {
            if (mask == displayedMask) return;
            displayedMask = mask;
            for (int slot = 0; slot < Targets.Length; slot++)
            {
                bool mature = CropCycle.CanPick(mask, slot);
                Targets[slot].gameObject.SetActive(mature || (slot == 0 && mask == 0));
                Targets[slot].SetMature(mature, Spec.IsBush);
            }
        }

        /// <summary>
        /// With a 1800-second day, 3 days is 5400 seconds expressed in ticks.
        /// </summary>
        private static long Days(int days) => System.TimeSpan.FromSeconds(
            EnvMan.instance.m_dayLengthSec * days).Ticks;

        /// <summary>
        /// Dormancy outranks ripeness. An unripe slot is blank unless the whole crop is still
        /// growing.
        /// </summary>
        internal string HoverText(int slot)
        {
            if (view == null || !view.IsValid() || ZNet.instance == null || EnvMan.instance == null) return string.Empty;
            ZDO zdo = view.GetZDO();
            bool dormant = zdo.GetLong(PauseKey) > 0;
            int mask = zdo.GetInt(MaskKey);
            bool mature = !dormant && CropCycle.CanPick(mask, slot);
            string state = dormant ? Plugin.Text("En dormance", "Dormant") :
                mature ? Plugin.Text("Prêt à récolter", "Ready to harvest") :
                mask == 0 ? "$piece_plant_healthy" : string.Empty;
            if (string.IsNullOrEmpty(state)) return string.Empty;
            string text = HarvestItem.m_itemData.m_shared.m_name + " ( " + state + " )";
            if (mature) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
            return Plugin.Localize(text);
        }

        /// <summary>
        /// Rejects holds, non-players and paused crops, then leaves the final check to the owner in
        /// OnPick.
        /// </summary>
        internal bool RequestPick(int slot, Humanoid user, bool hold)
        {
            if (hold || user is not Player || view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            if (!CropCycle.CanPick(zdo.GetInt(MaskKey), slot) || zdo.GetLong(PauseKey) != 0) return false;
            view.InvokeRPC(PickRpc, slot);
            return true;
        }

        internal bool RequestUproot()
        {
            // Requires access under any ward covering the crop.
            if (view == null || !view.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            view.InvokeRPC(UprootRpc);
            return true;
        }

        /// <summary>
        /// Bushes and flowers schedule regrowth once the last ripe slot is picked. A mushroom is
        /// marked Finished and destroyed. The drop appears 0.22 above the picked target with a
        /// stack of Yield.
        /// </summary>
        private void OnPick(long sender, int slot)
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            int mask = zdo.GetInt(MaskKey);
            if (!CropCycle.CanPick(mask, slot) || CropPlacement.SiteProblem(Spec, transform.position) != null) return;
            Vector3 point = Targets[slot].transform.position;
            int next = CropCycle.Pick(mask, slot);
            if (next == 0 && !Spec.IsMushroom) zdo.Set(DueKey, ZNet.instance.GetTime().Ticks + Days(Spec.RegrowDays));
            zdo.Set(MaskKey, next == 0 && Spec.IsMushroom ? CropCycle.Finished : next);

            Object.Instantiate(HarvestItem.gameObject, point + Vector3.up * 0.22f, Quaternion.identity)
                .GetComponent<ItemDrop>().m_itemData.m_stack = Spec.Yield;
            HarvestEffect?.Create(point, Quaternion.identity);
            if (next == 0 && Spec.IsMushroom) { view.Destroy(); return; }
            ShowMask(next);
        }

        private void OnUproot(long sender)
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            // Finished is written before destroying so the stored state reads as finished.
            view.GetZDO().Set(MaskKey, CropCycle.Finished); view.Destroy();
        }
    }

    /// <summary>
    /// Placed once per slot. Slot selects the bit in the crop's mask.
    /// </summary>
    internal sealed class CropTarget : MonoBehaviour, Hoverable, Interactable
    {
        public PlantedCrop Crop;
        public int Slot;
        public Transform Visual;
        public GameObject Fruit;

        internal void SetMature(bool mature, bool bush)
        {
            // Unripe plants shrink to 0.65 except bushes, which stay full size. Fruit shows only
            // when ripe.
            Visual.localScale = Vector3.one * (mature || bush ? 1f : 0.65f);
            if (Fruit != null) Fruit.SetActive(mature);
        }

        public string GetHoverName() => Plugin.Localize(Crop.HarvestItem.m_itemData.m_shared.m_name);
        public string GetHoverText() => Crop.HoverText(Slot);
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => Crop.RequestPick(Slot, user, hold);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
