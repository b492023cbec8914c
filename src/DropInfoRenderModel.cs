/*
 * Plain data holders for an item info card: badges, stat rows, synergy rows, label captions, and
 * the model that groups them. String fields start as empty strings rather than null, and list
 * fields start as empty lists. A renderer can therefore read any field of a freshly built model
 * without first filling it.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    internal sealed class DropInfoBadge
    {
        public DropInfoBadgeTone tone;
        public string text = "";
    }

    internal sealed class DropInfoStatItem
    {
        public DropInfoStatTone tone;
        public string label = "";
        public string value = "";
    }

    internal sealed class DropInfoSynergyItem
    {
        public bool active;
        public string name = "";
        public string needs = "";
    }

    /// <summary>
    /// Each caption defaults to Chinese text, one field per heading the card can show; a caller may
    /// replace any of them.
    /// </summary>
    internal sealed class DropInfoVisualLabels
    {
        public string typeLabel = "类型";
        public string qualityLabel = "品质";
        public string summaryLabel = "简介";
        public string gunSummaryLabel = "摘要";
        public string descriptionLabel = "图鉴";
        public string estimatedLabel = "基础估算";
        public string damageLabel = "伤害";
        public string magazineLabel = "弹匣";
        public string reserveAmmoLabel = "弹药上限";
        public string reloadLabel = "换弹";
        public string fireIntervalLabel = "射速间隔";
        public string burstLabel = "连射";
        public string burstIntervalLabel = "弹间隔";
        public string chargeLabel = "蓄力";
        public string projectileSpeedLabel = "弹速";
        public string rangeLabel = "射程";
        public string knockbackLabel = "击退";
        public string spreadLabel = "散布";
        public string modulesLabel = "射击模块";
        public string priceLabel = "买价";
        public string saleLabel = "售价";
        public string unsellableLabel = "不可出售";
        public string usesLabel = "使用次数";
        public string roomCooldownLabel = "房间冷却";
        public string timeCooldownLabel = "时间冷却";
        public string damageCooldownLabel = "所需伤害";
        public string synergyLabel = "协同";
        public string synergyMoreLabel = "更多协同";
        public string synergyActiveLabel = "已激活";
    }

    internal sealed class DropInfoVisualModel
    {
        /// <summary>
        /// True when either stat list has a row, so a card with only secondary stats still counts
        /// as having stats.
        /// </summary>
        public bool HasStats
        {
            get { return primaryStats.Count > 0 || secondaryStats.Count > 0; }
        }

        /// <summary>
        /// A card with no synergy rows still counts as having synergies when the overflow text is
        /// set.
        /// </summary>
        public bool HasSynergies
        {
            get { return synergies.Count > 0 || !string.IsNullOrEmpty(synergyMoreText); }
        }

        public bool hasEstimatedDps;
        public List<DropInfoBadge> badges = new List<DropInfoBadge>();
        public string summaryTitle = "";
        public string summaryText = "";
        public List<DropInfoStatItem> primaryStats = new List<DropInfoStatItem>();
        public List<DropInfoStatItem> secondaryStats = new List<DropInfoStatItem>();
        public List<DropInfoSynergyItem> synergies = new List<DropInfoSynergyItem>();
        public string synergyMoreText = "";
        public string fullEntryTitle = "";
        public string fullEntryText = "";
        public string ownerNote = "";
        public string itemNote = "";
    }
}
