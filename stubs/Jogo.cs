/*
 * Plain stand-in for the game's own types, which no registry serves. It holds the members that the
 * plug-in and the example host call, each with just enough behaviour for a patched call to run and
 * its result to show: items and their shared data, damage and resistances, the player with bag,
 * hands, status effects and messages, attacks, blocks, the bench's upgrade, the camera's cursor
 * and the mouse. Every method that a patch names is kept out of line by the unoptimised build.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public struct Vector2i
{
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>
    /// The item that this prefab makes.
    /// </summary>
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Torch, Shield,
            Helmet, Chest, Legs, Shoulder, Hands
        }

        /// <summary>
        /// Data that every item of one prefab shares.
        /// </summary>
        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public float m_blockPower;
            public float m_deflectionForce;
            public float m_timedBlockBonus;
            public float m_perfectBlockAdrenaline;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_perfectBlockStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>
        /// A new item of the same prefab: the shared data stays shared, the custom data is its own.
        /// </summary>
        public ItemData Clone()
        {
            ItemData copia = (ItemData)MemberwiseClone();
            copia.m_customData = new Dictionary<string, string>(m_customData);
            return copia;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, 0f);
        }

        public HitData.DamageTypes GetDamage(int qualidade, float nivelMundo)
        {
            return m_shared.m_damages;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        public float GetBaseBlockPower(int qualidade)
        {
            return m_shared.m_blockPower;
        }

        public float GetDeflectionForce()
        {
            return GetDeflectionForce(m_quality);
        }

        public float GetDeflectionForce(int qualidade)
        {
            return m_shared.m_deflectionForce;
        }

        public string GetTooltip(int quantidade)
        {
            StringBuilder texto = new StringBuilder(m_shared.m_name + "  q" + m_quality);
            HitData.DamageTypes dano = GetDamage();
            if (dano.GetTotalDamage() > 0f) texto.Append("\nDano: " + dano);
            if (GetBaseBlockPower() > 0f) texto.Append("\nBloqueio: " + GetBaseBlockPower());
            if (GetDeflectionForce() > 0f) texto.Append("\nRepulsão: " + GetDeflectionForce());
            if (m_shared.m_itemType == ItemType.Shield) AddBlockTooltip(texto);
            return texto.ToString();
        }

        private void AddBlockTooltip(StringBuilder texto)
        {
            texto.Append("\nBônus de aparo: " + m_shared.m_timedBlockBonus + "x");
            texto.Append("\nAdrenalina do aparo perfeito: " + m_shared.m_perfectBlockAdrenaline);
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;

    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, SlightlyResistant, SlightlyWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>
        /// The field of one damage type.
        /// </summary>
        public static ref float Campo(ref DamageTypes dano, DamageType tipo)
        {
            if (tipo == DamageType.Blunt) return ref dano.m_blunt;
            if (tipo == DamageType.Slash) return ref dano.m_slash;
            if (tipo == DamageType.Pierce) return ref dano.m_pierce;
            if (tipo == DamageType.Chop) return ref dano.m_chop;
            if (tipo == DamageType.Pickaxe) return ref dano.m_pickaxe;
            if (tipo == DamageType.Fire) return ref dano.m_fire;
            if (tipo == DamageType.Frost) return ref dano.m_frost;
            if (tipo == DamageType.Lightning) return ref dano.m_lightning;
            if (tipo == DamageType.Poison) return ref dano.m_poison;
            return ref dano.m_spirit;
        }

        public float GetTotalDamage()
        {
            float total = 0f;
            DamageTypes copia = this;
            foreach (DamageType tipo in Enum.GetValues(typeof(DamageType))) total += Campo(ref copia, tipo);
            return total;
        }

        /// <summary>
        /// Each listed modifier scales its type: Resistant halves it, Immune and Ignore take it
        /// all, Weak adds half, and so on.
        /// </summary>
        public void Modificar(List<DamageModPair> pares)
        {
            for (int i = 0; i < pares.Count; i++)
            {
                float fator = 1f;
                DamageModifier mod = pares[i].m_modifier;
                if (mod == DamageModifier.Immune || mod == DamageModifier.Ignore) fator = 0f;
                else if (mod == DamageModifier.VeryResistant) fator = 0.25f;
                else if (mod == DamageModifier.Resistant) fator = 0.5f;
                else if (mod == DamageModifier.SlightlyResistant) fator = 0.75f;
                else if (mod == DamageModifier.SlightlyWeak) fator = 1.25f;
                else if (mod == DamageModifier.Weak) fator = 1.5f;
                Campo(ref this, pares[i].m_type) *= fator;
            }
        }

        /// <summary>
        /// Takes the amount off the whole, each type losing its share.
        /// </summary>
        public void Reduzir(float quanto)
        {
            float total = GetTotalDamage();
            if (total <= 0f) return;
            float fator = quanto >= total ? 0f : (total - quanto) / total;
            foreach (DamageType tipo in Enum.GetValues(typeof(DamageType))) Campo(ref this, tipo) *= fator;
        }

        /// <summary>
        /// The types that do damage, as "Slash 20, Fire 30".
        /// </summary>
        public override string ToString()
        {
            string texto = "";
            DamageTypes copia = this;
            foreach (DamageType tipo in Enum.GetValues(typeof(DamageType)))
            {
                float valor = Campo(ref copia, tipo);
                if (valor <= 0f) continue;
                if (texto != "") texto += ", ";
                texto += tipo + " " + valor;
            }
            if (texto == "") return "nada";
            return texto;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
}

public class SE_Stats : StatusEffect
{
    public float m_stealthModifier;
    public Skills.SkillType m_skillLevel;
    public Skills.SkillType m_skillLevel2;
}

public class Skills
{
    public enum SkillType { None, Sneak }
}

/// <summary>
/// The status effects on one character.
/// </summary>
public class SEMan
{
    private List<StatusEffect> efeitos = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return efeitos;
    }

    public bool HaveStatusEffect(StatusEffect efeito)
    {
        return efeitos.Contains(efeito);
    }

    public void AddStatusEffect(StatusEffect efeito, bool renovar)
    {
        if (!efeitos.Contains(efeito)) efeitos.Add(efeito);
    }

    public void RemoveStatusEffect(StatusEffect efeito, bool quieto)
    {
        efeitos.Remove(efeito);
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string nome)
    {
        for (int i = 0; i < m_items.Count; i++)
        {
            if (m_items[i].name == nome) return m_items[i];
        }
        return null;
    }
}

/// <summary>
/// The game's translation tables are not part of the stand-in: texts come back as written.
/// </summary>
public class Localization
{
    public static Localization instance;

    public string Localize(string texto)
    {
        return texto;
    }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class Inventory
{
    private List<ItemDrop.ItemData> itens = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return itens;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> vestidos = new List<ItemDrop.ItemData>();
        for (int i = 0; i < itens.Count; i++)
        {
            if (itens[i].m_equipped) vestidos.Add(itens[i]);
        }
        return vestidos;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return itens.Contains(item);
    }

    /// <summary>
    /// Takes one off a stack, or the item itself when it is the last.
    /// </summary>
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!itens.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else itens.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return itens.Remove(item);
    }

    public ItemDrop.ItemData AddItem(string nome, int quantidade, int qualidade, int variante, long criadorId, string criadorNome, Vector2i posicao, bool apanhado, bool marca1, bool marca2)
    {
        return Criar(nome, quantidade, qualidade);
    }

    public ItemDrop.ItemData AddItem(string nome, int quantidade, int qualidade, int variante, long criadorId, string criadorNome, bool apanhado, bool marca)
    {
        return Criar(nome, quantidade, qualidade);
    }

    /// <summary>
    /// A new item from the prefab of that name, or null when ObjectDB has none.
    /// </summary>
    private ItemDrop.ItemData Criar(string nome, int quantidade, int qualidade)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(nome);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = quantidade;
        item.m_quality = qualidade;
        itens.Add(item);
        return item;
    }
}

public class Character
{
    public HitData.DamageModifiers m_damageModifiers;
    /// <summary>
    /// The last hit this character took, after any block.
    /// </summary>
    public HitData m_ultimoGolpe;
    protected SEMan m_seman = new SEMan();

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        return m_damageModifiers;
    }

    public void Damage(HitData golpe)
    {
        m_ultimoGolpe = golpe;
    }
}

public class Humanoid : Character
{
    public float m_adrenalina;
    protected Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_rightItem;
    /// <summary>
    /// The effects that worn pieces brought natively and the game put on.
    /// </summary>
    private List<StatusEffect> efeitosDaRoupa = new List<StatusEffect>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    /// <summary>
    /// A shield goes in the left hand, armour in its slot, anything else in the right hand; what
    /// was in that place comes off first.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        List<ItemDrop.ItemData> vestidos = m_inventory.GetEquippedItems();
        for (int i = 0; i < vestidos.Count; i++)
        {
            if (Lugar(vestidos[i]) == Lugar(item)) UnequipItem(vestidos[i], false);
        }
        item.m_equipped = true;
        if (Lugar(item) == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        if (Lugar(item) == ItemDrop.ItemData.ItemType.OneHandedWeapon) m_rightItem = item;
        UpdateEquipmentStatusEffects();
    }

    private static ItemDrop.ItemData.ItemType Lugar(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType tipo = item.m_shared.m_itemType;
        if (tipo == ItemDrop.ItemData.ItemType.Shield || tipo == ItemDrop.ItemData.ItemType.Helmet
            || tipo == ItemDrop.ItemData.ItemType.Chest || tipo == ItemDrop.ItemData.ItemType.Legs
            || tipo == ItemDrop.ItemData.ItemType.Shoulder || tipo == ItemDrop.ItemData.ItemType.Hands) return tipo;
        return ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool efeitos)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        UpdateEquipmentStatusEffects();
    }

    /// <summary>
    /// Puts on the equip and set effects of the worn pieces, and takes off those it put on before
    /// that no worn piece brings now.
    /// </summary>
    public void UpdateEquipmentStatusEffects()
    {
        List<StatusEffect> querido = new List<StatusEffect>();
        List<ItemDrop.ItemData> vestidos = m_inventory.GetEquippedItems();
        for (int i = 0; i < vestidos.Count; i++)
        {
            if (vestidos[i].m_shared.m_equipStatusEffect != null) querido.Add(vestidos[i].m_shared.m_equipStatusEffect);
            if (vestidos[i].m_shared.m_setStatusEffect != null) querido.Add(vestidos[i].m_shared.m_setStatusEffect);
        }
        for (int i = efeitosDaRoupa.Count - 1; i >= 0; i--)
        {
            if (querido.Contains(efeitosDaRoupa[i])) continue;
            m_seman.RemoveStatusEffect(efeitosDaRoupa[i], true);
            efeitosDaRoupa.RemoveAt(i);
        }
        for (int i = 0; i < querido.Count; i++)
        {
            m_seman.AddStatusEffect(querido[i], false);
            if (!efeitosDaRoupa.Contains(querido[i])) efeitosDaRoupa.Add(querido[i]);
        }
    }

    /// <summary>
    /// A perfect, timed block with the shield, else the weapon: the piece's damage modifiers act
    /// on the hit, block power times the timed-block bonus is taken off, and the piece's
    /// perfect-block adrenaline and effect go to the blocker. False when the hands are empty.
    /// </summary>
    public bool BlockAttack(HitData golpe)
    {
        ItemDrop.ItemData peca = m_leftItem != null ? m_leftItem : m_rightItem;
        if (peca == null) return false;
        golpe.m_damage.Modificar(peca.m_shared.m_damageModifiers);
        golpe.m_damage.Reduzir(peca.GetBaseBlockPower() * peca.m_shared.m_timedBlockBonus);
        m_adrenalina += peca.m_shared.m_perfectBlockAdrenaline;
        if (peca.m_shared.m_perfectBlockStatusEffect != null) m_seman.AddStatusEffect(peca.m_shared.m_perfectBlockStatusEffect, true);
        Damage(golpe);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>
    /// Centre messages not yet read by the host.
    /// </summary>
    public List<string> m_avisos = new List<string>();

    public void Message(MessageHud.MessageType tipo, string texto)
    {
        m_avisos.Add(texto);
    }

    public bool TakeInput()
    {
        return true;
    }
}

public class Attack
{
    private Humanoid m_character;

    public Attack(Humanoid atacante)
    {
        m_character = atacante;
    }

    public void DoMeleeAttack(Character alvo)
    {
        Acertar(alvo);
    }

    public void FireProjectileBurst(Character alvo)
    {
        Acertar(alvo);
    }

    /// <summary>
    /// The target takes the current weapon's damage and its attack effect.
    /// </summary>
    private void Acertar(Character alvo)
    {
        ItemDrop.ItemData arma = m_character.GetCurrentWeapon();
        if (arma == null) return;
        HitData golpe = new HitData();
        golpe.m_damage = arma.GetDamage();
        alvo.Damage(golpe);
        if (arma.m_shared.m_attackStatusEffect != null) alvo.GetSEMan().AddStatusEffect(arma.m_shared.m_attackStatusEffect, true);
    }
}

/// <summary>
/// The crafting bench: makes the recipe's item, and for an upgrade takes the old piece out first.
/// </summary>
public class InventoryGui
{
    private string m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;

    public void Fabricar(Player jogador, string receita, ItemDrop.ItemData melhorar)
    {
        m_craftRecipe = receita;
        m_craftUpgradeItem = melhorar;
        DoCrafting(jogador);
    }

    private void DoCrafting(Player jogador)
    {
        Inventory bolsa = jogador.GetInventory();
        if (m_craftUpgradeItem == null)
        {
            bolsa.AddItem(m_craftRecipe, 1, 1, 0, 0L, "", false, false);
            return;
        }
        bolsa.RemoveItem(m_craftUpgradeItem);
        bolsa.AddItem(m_craftRecipe, 1, m_craftUpgradeItem.m_quality + 1, 0, 0L, "", new Vector2i(), false, false, false);
    }
}

public class GameCamera
{
    /// <summary>
    /// In play the camera holds the cursor: locked and hidden.
    /// </summary>
    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }
}

public class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible;

    public static void Show()
    {
        Visible = true;
    }
}

/// <summary>
/// The mouse as the host holds it: its movement this frame, the buttons held down and the ones
/// let go this frame.
/// </summary>
public class ZInput
{
    public static Vector2 Movimento;
    public static bool[] Apertado = new bool[3];
    public static bool[] Soltou = new bool[3];

    public static Vector2 GetMouseDelta()
    {
        return Movimento;
    }

    public static bool GetMouseButton(int botao)
    {
        return Apertado[botao];
    }

    public static bool GetMouseButtonUp(int botao)
    {
        return Soltou[botao];
    }
}
