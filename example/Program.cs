/*
 * The start: a console host that does the part of the game and of BepInEx for the plug-in. It
 * makes the game world, loads the plug-in as BepInEx does (the Plugin component, so Awake runs,
 * with its config in BepInEx/config under the working directory) and then runs frames and game
 * actions from the commands typed on standard input, one a line, printing what a player would see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using FundeAtributo;
using UnityEngine;

public class Anfitriao
{
    private TextWriter saida;
    private Player jogador;
    private Plugin mod;
    private GameCamera camera = new GameCamera();
    private InventoryGui bancada = new InventoryGui();

    public Anfitriao(TextWriter saida)
    {
        this.saida = saida;
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        jogador = new Player();
        Player.m_localPlayer = jogador;
        // The mouse is held down and moving, and the right button was just let go.
        ZInput.Movimento = new Vector2(3f, 2f);
        ZInput.Apertado[0] = true;
        ZInput.Soltou[1] = true;
        mod = new GameObject("BepInEx").AddComponent<Plugin>();
    }

    public static void Main()
    {
        Anfitriao jogo = new Anfitriao(Console.Out);
        string linha;
        while ((linha = Console.ReadLine()) != null)
        {
            // Any exception from a command, such as a bad number, an unknown enum name or a bag
            // index out of range, is printed and the loop goes on. State changed before the throw
            // stays changed.
            try { jogo.Executar(linha); }
            catch (Exception e) { Console.WriteLine("Comando não entendido: " + e.Message); }
        }
    }

    public void Executar(string linha)
    {
        string[] p = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return;
        // The text after the first word, with its inner spaces kept: "clicar Fundir agora" gives
        // "Fundir agora", and "bloquear Slash=60,Fire=30" gives "Slash=60,Fire=30".
        string resto = linha.Trim().Substring(p[0].Length).Trim();
        if (p[0] == "peca") Peca(p);
        else if (p[0] == "efeito") Efeito(p[1], p);
        else if (p[0] == "quadro") Quadro(null);
        else if (p[0] == "tecla")
        {
            // The key counts for one frame only, because Quadro clears Input.Apertadas after
            // Update has run.
            Input.Apertadas.Add(Enum.Parse<KeyCode>(p[1]));
            Quadro(null);
        }
        else if (p[0] == "clicar") Quadro(resto);
        else if (p[0] == "bolsa") Bolsa();
        else if (p[0] == "vestir") jogador.EquipItem(Item(p[1]));
        else if (p[0] == "tirar") jogador.UnequipItem(Item(p[1]), true);
        else if (p[0] == "dica") saida.WriteLine(Item(p[1]).GetTooltip(-1));
        else if (p[0] == "golpe" || p[0] == "flecha") Atacar(p[0] == "flecha");
        else if (p[0] == "bloquear") Bloquear(resto);
        else if (p[0] == "resistencias") Resistencias();
        else if (p[0] == "melhorar") Melhorar(Item(p[1]));
        else if (p[0] == "mouse") Mouse();
        else if (p[0] == "recarregar") mod.Config.Reload();
        else saida.WriteLine("Comandos: peca, efeito, quadro, tecla, clicar, bolsa, vestir, tirar, dica, golpe, flecha, bloquear, resistencias, melhorar, mouse, recarregar.");
        // Runs after every command, the unknown ones too. Clearing the list makes each message
        // print once.
        for (int i = 0; i < jogador.m_avisos.Count; i++) saida.WriteLine(">> " + jogador.m_avisos[i]);
        jogador.m_avisos.Clear();
    }

    /// <summary>
    /// One frame: the plug-in's Update, the camera, then OnGUI twice as the engine does, once for
    /// the click and once to draw. What is drawn is printed.
    /// </summary>
    private void Quadro(string clique)
    {
        // Update runs before the camera, so the camera's cursor lock and hiding is applied after
        // it in every frame.
        mod.gameObject.SendMessage("Update");
        camera.UpdateMouseCapture();
        Input.Apertadas.Clear();
        // Only the first OnGUI pass sees the click. The drawn list is cleared before the second
        // pass, so only the second pass's lines are printed.
        GUILayout.Clique = clique;
        mod.gameObject.SendMessage("OnGUI");
        GUILayout.Clique = null;
        GUILayout.Desenhado.Clear();
        mod.gameObject.SendMessage("OnGUI");
        if (GUILayout.Desenhado.Count == 0) saida.WriteLine("(janela fechada)");
        for (int i = 0; i < GUILayout.Desenhado.Count; i++) saida.WriteLine(GUILayout.Desenhado[i]);
    }

    /// <summary>
    /// "peca Tipo Nome [Fire=30 ...] [bloqueio= defesa= aparar= adrenalina=] [res=Fire=Resistant,...]
    /// [equipar= conjunto= ataque= parada=efeito] [q=2]": registers its prefab and puts one in the bag.
    /// </summary>
    private void Peca(string[] p)
    {
        ItemDrop.ItemData dados = new ItemDrop.ItemData();
        // s is the prefab's own SharedData. Clone copies this reference, so every bag item made
        // from this prefab sees later changes to it.
        ItemDrop.ItemData.SharedData s = dados.m_shared;
        s.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(p[1]);
        s.m_name = p[2];
        int qualidade = 1;
        for (int i = 3; i < p.Length; i++)
        {
            // Each word after the name must contain '='. Without one, IndexOf gives -1, Substring
            // throws, and Main reports the error.
            string chave = p[i].Substring(0, p[i].IndexOf('='));
            string valor = p[i].Substring(chave.Length + 1);
            if (chave == "q") qualidade = int.Parse(valor);
            else if (chave == "bloqueio") s.m_blockPower = Numero(valor);
            else if (chave == "defesa") s.m_deflectionForce = Numero(valor);
            else if (chave == "aparar") s.m_timedBlockBonus = Numero(valor);
            else if (chave == "adrenalina") s.m_perfectBlockAdrenaline = Numero(valor);
            else if (chave == "equipar") s.m_equipStatusEffect = Efeito(valor, null);
            else if (chave == "conjunto") s.m_setStatusEffect = Efeito(valor, null);
            else if (chave == "ataque") s.m_attackStatusEffect = Efeito(valor, null);
            else if (chave == "parada") s.m_perfectBlockStatusEffect = Efeito(valor, null);
            else if (chave == "res")
            {
                string[] pares = valor.Split(',');
                for (int j = 0; j < pares.Length; j++)
                {
                    HitData.DamageModPair par = new HitData.DamageModPair();
                    par.m_type = Enum.Parse<HitData.DamageType>(pares[j].Split('=')[0]);
                    par.m_modifier = Enum.Parse<HitData.DamageModifier>(pares[j].Split('=')[1]);
                    s.m_damageModifiers.Add(par);
                }
            }
            else HitData.DamageTypes.Campo(ref s.m_damages, Enum.Parse<HitData.DamageType>(chave)) = Numero(valor);
        }
        GameObject prefab = new GameObject(s.m_name);
        prefab.AddComponent<ItemDrop>().m_itemData = dados;
        ObjectDB.instance.m_items.Add(prefab);
        // A new item is looked up by name, and GetItemPrefab returns the first match. If two
        // pieces share a name, the bag gets items of the prefab registered first.
        jogador.GetInventory().AddItem(s.m_name, 1, qualidade, 0, 0L, "", false, false);
    }

    /// <summary>
    /// The status effect of that name in ObjectDB, registered first when new. "efeito Nome
    /// [furtivo=0.5] [pericia=Sneak]" registers an SE_Stats.
    /// </summary>
    private StatusEffect Efeito(string nome, string[] p)
    {
        StatusEffect efeito = Plugin.AcharEfeito(nome);
        // A known name returns its stored effect unchanged, and any furtivo or pericia words are
        // ignored.
        if (efeito != null) return efeito;
        efeito = new StatusEffect();
        // Calls from Peca pass null, so an effect that Peca names is always a plain StatusEffect.
        if (p != null && p.Length > 2)
        {
            SE_Stats stats = new SE_Stats();
            for (int i = 2; i < p.Length; i++)
            {
                // Both prefixes, "furtivo=" and "pericia=", are 8 characters long, so Substring(8)
                // leaves just the value.
                if (p[i].StartsWith("furtivo=")) stats.m_stealthModifier = Numero(p[i].Substring(8));
                if (p[i].StartsWith("pericia=")) stats.m_skillLevel = Enum.Parse<Skills.SkillType>(p[i].Substring(8));
            }
            efeito = stats;
        }
        // Both are set because Nomes prints name.
        efeito.name = nome;
        efeito.m_name = nome;
        ObjectDB.instance.m_StatusEffects.Add(efeito);
        return efeito;
    }

    private static float Numero(string texto)
    {
        return float.Parse(texto, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Bag pieces are numbered from 1, in bag order.
    /// </summary>
    private ItemDrop.ItemData Item(string numero)
    {
        // Index "1" reads element 0. "0", or a number past the bag's end, throws.
        return jogador.GetInventory().GetAllItems()[int.Parse(numero) - 1];
    }

    private void Bolsa()
    {
        List<ItemDrop.ItemData> itens = jogador.GetInventory().GetAllItems();
        for (int i = 0; i < itens.Count; i++)
        {
            string registro;
            // When the key is absent, registro stays null and the registro part of the line is
            // left out.
            itens[i].m_customData.TryGetValue("renrivo.funde", out registro);
            saida.WriteLine((i + 1) + ". " + itens[i].m_shared.m_name + "  q" + itens[i].m_quality + " (" + itens[i].m_shared.m_itemType + ")"
                + (itens[i].m_equipped ? ", vestida" : "") + (registro != null ? "; registro: " + registro : ""));
        }
        saida.WriteLine("Efeitos: " + Nomes(jogador.GetSEMan()));
    }

    private static string Nomes(SEMan man)
    {
        string texto = "";
        List<StatusEffect> efeitos = man.GetStatusEffects();
        for (int i = 0; i < efeitos.Count; i++) texto += (i > 0 ? ", " : "") + efeitos[i].name;
        return texto == "" ? "nenhum" : texto;
    }

    /// <summary>
    /// A melee blow or an arrow against a fresh target.
    /// </summary>
    private void Atacar(bool flecha)
    {
        // A fresh target each time keeps effects from earlier attacks off this one. m_ultimoGolpe
        // stays null when Attack finds nothing in the right hand.
        Character alvo = new Character();
        Attack ataque = new Attack(jogador);
        if (flecha) ataque.FireProjectileBurst(alvo);
        else ataque.DoMeleeAttack(alvo);
        if (alvo.m_ultimoGolpe == null)
        {
            saida.WriteLine("Sem arma na mão.");
            return;
        }
        saida.WriteLine("O alvo levou: " + alvo.m_ultimoGolpe.m_damage + "; efeitos: " + Nomes(alvo.GetSEMan()));
        // The weapon is non-null here, because a hit landed. This line shows whether the weapon's
        // shared attack effect is still set after the attack.
        StatusEffect proprio = jogador.GetCurrentWeapon().m_shared.m_attackStatusEffect;
        saida.WriteLine("Efeito de ataque da arma depois: " + (proprio != null ? proprio.name : "nenhum"));
    }

    /// <summary>
    /// "bloquear Slash=60,Fire=30": a perfect block of that hit, then the worn pieces' values.
    /// </summary>
    private void Bloquear(string golpeTexto)
    {
        HitData golpe = new HitData();
        string[] pares = golpeTexto.Split(',');
        for (int i = 0; i < pares.Length; i++)
        {
            string[] par = pares[i].Split('=');
            // If a type is given twice, the later value wins.
            HitData.DamageTypes.Campo(ref golpe.m_damage, Enum.Parse<HitData.DamageType>(par[0])) = Numero(par[1]);
        }
        // BlockAttack changes golpe in place. With a shield of bloqueio=10 aparar=2 against Slash
        // 60 and Fire 30, 20 comes off the total of 90, so each type keeps 70/90: Slash 46.67 and
        // Fire 23.33.
        if (!jogador.BlockAttack(golpe))
        {
            saida.WriteLine("Nada nas mãos para bloquear.");
            return;
        }
        saida.WriteLine("Passou: " + golpe.m_damage + "; adrenalina " + jogador.m_adrenalina + "; efeitos: " + Nomes(jogador.GetSEMan()));
        List<ItemDrop.ItemData> vestidos = jogador.GetInventory().GetEquippedItems();
        for (int i = 0; i < vestidos.Count; i++)
        {
            ItemDrop.ItemData.SharedData s = vestidos[i].m_shared;
            saida.WriteLine(s.m_name + " depois: aparo " + s.m_timedBlockBonus + "x, adrenalina " + s.m_perfectBlockAdrenaline
                + ", efeito do aparo " + (s.m_perfectBlockStatusEffect != null ? s.m_perfectBlockStatusEffect.name : "nenhum")
                + ", resistências " + s.m_damageModifiers.Count);
        }
    }

    private void Resistencias()
    {
        HitData.DamageModifiers mods = jogador.GetDamageModifiers();
        string texto = "";
        // These are the struct's public fields in declaration order. Substring(2) drops the "m_"
        // prefix, so m_fire prints as "fire". Types at Normal are skipped.
        FieldInfo[] campos = typeof(HitData.DamageModifiers).GetFields();
        for (int i = 0; i < campos.Length; i++)
        {
            object mod = campos[i].GetValue(mods);
            if ((HitData.DamageModifier)mod == HitData.DamageModifier.Normal) continue;
            texto += (texto != "" ? ", " : "") + campos[i].Name.Substring(2) + "=" + mod;
        }
        saida.WriteLine("Resistências: " + (texto == "" ? "nenhuma" : texto));
    }

    /// <summary>
    /// Upgrades the piece at the bench, then shows the new one, last in the bag.
    /// </summary>
    private void Melhorar(ItemDrop.ItemData item)
    {
        // The recipe is the prefab's name. DoCrafting removes the old item and adds a new one at
        // quality plus one, so the new item appears last in the listing that follows.
        bancada.Fabricar(jogador, item.m_dropPrefab.name, item);
        Bolsa();
    }

    private void Mouse()
    {
        // Reads back through the game's own calls the mouse state that the constructor set and the
        // cursor state last written, with the movement (3, 2), button 0 held and button 1
        // released.
        Vector2 movimento = ZInput.GetMouseDelta();
        saida.WriteLine("Entrada: " + jogador.TakeInput() + "; movimento (" + movimento.x + ", " + movimento.y + "); botão apertado "
            + ZInput.GetMouseButton(0) + "; botão solto " + ZInput.GetMouseButtonUp(1) + "; cursor " + ZCursor.LockState + (ZCursor.Visible ? ", visível" : ", escondido"));
    }
}
