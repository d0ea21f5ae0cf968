/*
 * Walks through each player task end to end. Every test starts a fresh Partida, feeds host
 * commands such as peca, vestir, tecla, clicar and golpe, and then checks the printed text, the
 * record stored under "renrivo.funde" or the game objects. Bag positions in commands and in Peca
 * count from 1 and shift when a merge takes the donor out. J01 also checks by reflection that
 * every Harmony patch of the plug-in is applied.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using FundeAtributo;
using HarmonyLib;
using Xunit;

/// <summary>
/// One test a job of JOBS.md, each through the example host as a player would use it.
/// </summary>
public class Trabalhos
{
    [Fact]
    public void J01_CarregarOMod()
    {
        StringWriter log = new StringWriter();
        TextWriter antes = Console.Out;
        // The load message is written while Partida builds the host, so Console.Out is captured
        // only around the constructor and restored in finally even if it throws.
        Console.SetOut(log);
        try { new Partida(); }
        finally { Console.SetOut(antes); }
        Assert.Contains("Herança de Atributos 1.0.13", log.ToString());
        // This Partida was given no cfg, so the file holds the defaults the plug-in wrote.
        string cfg = File.ReadAllText(Partida.Cfg);
        Assert.Contains("[Geral]", cfg);
        Assert.Contains("Ligado = true", cfg);
        Assert.Contains("Tecla = F7", cfg);

        // Every Prefix and Postfix of every [HarmonyPatch] class is applied.
        int esperado = 0;
        // Expected count: static non-public methods named Prefix or Postfix on Plugin's non-public
        // nested types that carry [HarmonyPatch].
        foreach (Type t in typeof(Plugin).GetNestedTypes(BindingFlags.NonPublic))
        {
            if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            esperado += t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Count(m => m.Name == "Prefix" || m.Name == "Postfix");
        }
        int aplicados = 0;
        foreach (MethodBase m in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(m);
            // Counting only patches owned by the plug-in's id keeps patches from any other owner
            // out of the total.
            aplicados += info.Prefixes.Concat(info.Postfixes).Count(p => p.owner == "renrivo.HerancaDeAtributos");
        }
        // The fixed 24 catches a patch class lost from both counts at once.
        Assert.Equal(24, esperado);
        Assert.Equal(esperado, aplicados);

        // A value already in the file wins over the default, and the file is left as it was.
        Partida p = new Partida("[Geral]\nLigado = true\nTecla = F8\n");
        Assert.Equal("(janela fechada)\n", p.Rodar("tecla F7"));
        Assert.Contains("Herança de Atributos", p.Rodar("tecla F8"));
        // The file still matches what was written, so no defaults were added to it.
        Assert.Equal("[Geral]\nLigado = true\nTecla = F8\n", File.ReadAllText(Partida.Cfg));
    }

    [Fact]
    public void J02_AbrirEFecharAJanela()
    {
        Partida p = new Partida();
        Assert.StartsWith("Herança de Atributos\n", p.Rodar("tecla F7"));
        Assert.Equal("(janela fechada)\n", p.Rodar("tecla F7"));
        // Escape on a closed window keeps it closed; on an open one it closes it.
        Assert.Equal("(janela fechada)\n", p.Rodar("tecla Escape"));
        p.Rodar("tecla F7");
        Assert.Equal("(janela fechada)\n", p.Rodar("tecla Escape"));
    }

    [Fact]
    public void J03_DesenharAJanela()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Fire=30", "peca Material Couro", "peca Helmet Elmo q=2");
        // Couro, a Material, is not listed; each piece shows its quality as q plus the number, in
        // bag order.
        Assert.Equal("Herança de Atributos\n"
            + "Elmo, peitoral, calça, capa e luva passam o efeito entre si.\n"
            + "Escudo: primeiro o que some, depois o que fica. O que fica guarda o aparar, a adrenalina de aparo e a defesa mais alta.\n"
            + "[Espada  q1]\n[Elmo  q2]\nNenhuma peça doando.\n[Fundir]\n[Limpar]\n[Fechar]\n", p.Rodar("tecla F7"));
        string tela = p.Rodar("clicar Espada", "clicar Elmo");
        // Passa names what would move: Fire=30 on the donor prints as fogo 30.
        Assert.Contains("[Espada  q1  [doa]]\n[Elmo  q2  [recebe]]\nDoa: Espada  q1  ->  Recebe: Elmo  q2\nPassa: fogo 30\n", tela);
    }

    [Fact]
    public void J04_EscolherLimparFechar()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Fire=30", "peca OneHandedWeapon Machado", "peca OneHandedWeapon Lanca", "tecla F7");
        Assert.Contains("Doa: Espada  q1. Escolhe quem recebe.", p.Rodar("clicar Espada"));
        Assert.Contains("[Machado  q1  [recebe]]", p.Rodar("clicar Machado"));
        // Another click replaces the receiver; the donor clicked again stays the donor.
        string tela = p.Rodar("clicar Lanca", "clicar Espada");
        Assert.Contains("[Espada  q1  [doa]]\n[Machado  q1]\n[Lanca  q1  [recebe]]", tela);
        Assert.Contains("Nenhuma peça doando.", p.Rodar("clicar Limpar"));
        Assert.Equal("(janela fechada)\n", p.Rodar("clicar Fechar"));
        Assert.False(Plugin.Aberto);
    }

    [Fact]
    public void J05_Fundir()
    {
        Partida p = new Partida();
        // vestir 2 wears Machado, which is the donor here.
        p.Rodar("peca OneHandedWeapon Espada Fire=50", "peca OneHandedWeapon Machado Frost=15 ataque=Gelar", "vestir 2");
        string tela = p.Fundir("Machado", "Espada");
        Assert.Contains(">> Atributo passado pra Espada  q1.", tela);
        // The record holds only the donor's values, gelo 15 and ataque Gelar; Espada's own Fire 50
        // is not copied into it.
        Assert.Equal("0|15|0|0|0|||Gelar|0|0|0||0", p.Registro(1));
        Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
        // The worn donor left the bag, so no weapon is in hand.
        Assert.Null(Player.m_localPlayer.GetCurrentWeapon());
    }

    [Fact]
    public void J06_DanoGravado()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Slash=20 Fire=50", "peca OneHandedWeapon Machado Fire=30 Frost=15 Lightning=1 Poison=2 Spirit=3");
        p.Fundir("Machado", "Espada");
        // Fire shows 50, Espada's own value, not the donor's 30 and not the sum 80; the donor's
        // other types appear beside Slash 20.
        Assert.Contains("Dano: Slash 20, Fire 50, Frost 15, Lightning 1, Poison 2, Spirit 3", p.Rodar("dica 1"));
        Assert.Contains("O alvo levou: Slash 20, Fire 50, Frost 15, Lightning 1, Poison 2, Spirit 3", p.Rodar("vestir 1", "golpe"));
    }

    [Fact]
    public void J07_BloqueioEDefesaGravados()
    {
        Partida p = new Partida();
        p.Rodar("peca Shield Broquel bloqueio=45 defesa=20", "peca Shield Escudo bloqueio=30 defesa=10");
        p.Fundir("Broquel", "Escudo");
        // Each value is the higher one: bloqueio 45 over 30, defesa 20 over 10.
        Assert.Contains("Bloqueio: 45\nRepulsão: 20", p.Rodar("dica 1"));
    }

    [Fact]
    public void J08_AparoDuranteOBloqueio()
    {
        Partida p = new Partida();
        p.Rodar("peca Shield Broquel bloqueio=20 aparar=2 adrenalina=10 parada=Atordoar res=Fire=Resistant",
            "peca Shield Escudo bloqueio=30 aparar=1.5 adrenalina=5");
        p.Fundir("Broquel", "Escudo");
        // Fire 40 x 0.5 = 20; block 30 x 2 = 60 takes half of the 120 off each type.
        string tela = p.Rodar("vestir 1", "bloquear Slash=100,Fire=40");
        Assert.Contains("Passou: Slash 50, Fire 10; adrenalina 10; efeitos: Atordoar", tela);
        // After the block the shield is back to its own 1.5x and 5, with no parry effect and
        // resistências 0, so the record acts only during the block.
        Assert.Contains("Escudo depois: aparo 1.5x, adrenalina 5, efeito do aparo nenhum, resistências 0", tela);

        // Another character blocks with the piece's own values.
        Humanoid outro = new Humanoid();
        outro.EquipItem(p.Peca(1));
        outro.BlockAttack(new HitData());
        Assert.Equal(5f, outro.m_adrenalina);
        // Neither the record's adrenalina 10 nor its Atordoar reaches this character.
        Assert.Empty(outro.GetSEMan().GetStatusEffects());
    }

    [Fact]
    public void J09_Dicas()
    {
        Partida p = new Partida();
        p.Rodar("peca Shield Broquel aparar=2 adrenalina=10 res=Fire=Resistant", "peca Shield Escudo bloqueio=30 aparar=1.5 adrenalina=5");
        p.Fundir("Broquel", "Escudo");
        string dica = p.Rodar("dica 1");
        // The tooltip reads the record (aparo 2, adrenalina 10), while the item's shared data
        // keeps 1.5 and 5, as the next asserts check.
        Assert.Contains("Bônus de aparo: 2x\nAdrenalina do aparo perfeito: 10\nFundido: defesa 30, aparar, adrenalina 10, resistência a fogo", dica);
        Assert.Equal(1.5f, p.Peca(1).m_shared.m_timedBlockBonus);
        Assert.Equal(5f, p.Peca(1).m_shared.m_perfectBlockAdrenaline);
    }

    [Fact]
    public void J10_ResistenciasNoJogador()
    {
        Partida p = new Partida();
        p.Rodar("peca Shoulder Capa res=Fire=Resistant,Pierce=Immune", "peca Chest Peitoral",
            "peca Shield Broquel res=Frost=Resistant", "peca Shield Escudo");
        p.Fundir("Capa", "Peitoral");
        p.Fundir("Broquel", "Escudo");
        // Nothing is worn yet, so no resistance shows.
        Assert.Equal("Resistências: nenhuma\n", p.Rodar("resistencias"));
        // The shield's record counts only in a block.
        Assert.Equal("Resistências: pierce=Immune, fire=Resistant\n", p.Rodar("vestir 1", "vestir 2", "resistencias"));
    }

    [Fact]
    public void J11_EfeitosDeEquiparHerdados()
    {
        Partida p = new Partida();
        // The merge takes Capa out, so Peitoral becomes piece 1 and Manto, which carries Furtivo
        // of its own, becomes piece 2.
        p.Rodar("peca Shoulder Capa equipar=Furtivo", "peca Chest Peitoral", "peca Shoulder Manto equipar=Furtivo", "vestir 2");
        p.Fundir("Capa", "Peitoral");
        Assert.Contains("Efeitos: Furtivo", p.Rodar("bolsa"));
        // Taking the receiver off drops the inherited effect; wearing it again and running a frame
        // brings the effect back.
        Assert.Contains("Efeitos: nenhum", p.Rodar("tirar 1", "bolsa"));
        Assert.Contains("Efeitos: Furtivo", p.Rodar("vestir 1", "quadro", "bolsa"));
        // Worn gear that brings the effect natively keeps it on.
        Assert.Contains("Efeitos: Furtivo", p.Rodar("vestir 2", "tirar 1", "quadro", "bolsa"));
    }

    [Fact]
    public void J12_EfeitoDeAtaque()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Fire=5", "peca OneHandedWeapon Machado ataque=Gelar", "peca Bow Arco ataque=Queimar");
        p.Fundir("Machado", "Espada");
        string tela = p.Rodar("vestir 1", "golpe", "flecha");
        // Both golpe and flecha apply Gelar, and the weapon's own attack effect stays empty after
        // each, so the pair appears twice.
        Assert.Equal(2, tela.Split("efeitos: Gelar\nEfeito de ataque da arma depois: nenhum").Length - 1);
        // A weapon with an effect of its own keeps it.
        p.Fundir("Espada", "Arco");
        // Espada now leaves the bag, making Arco piece 1; its own Queimar is used instead of the
        // inherited Gelar.
        Assert.Contains("efeitos: Queimar\n", p.Rodar("vestir 1", "flecha"));
    }

    [Fact]
    public void J13_EntradaPresaComAJanelaAberta()
    {
        Partida p = new Partida();
        p.Rodar("tecla F7");
        // While the window is open, the host's input is blocked: no movement, no button press, and
        // a free, visible cursor.
        Assert.Equal("Entrada: False; movimento (0, 0); botão apertado False; botão solto False; cursor None, visível\n", p.Rodar("mouse"));
        p.Rodar("tecla F7");
        // Once the window is closed again, the host's own input passes through.
        Assert.Equal("Entrada: True; movimento (3, 2); botão apertado True; botão solto True; cursor Locked, escondido\n", p.Rodar("mouse"));
    }

    [Fact]
    public void J14_MelhoriaGuardaORegistro()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada", "peca OneHandedWeapon Machado Frost=15", "peca Shield Escudo");
        p.Fundir("Machado", "Espada");
        string tela = p.Rodar("melhorar 1");
        // The upgrade keeps the record on Espada, which is now listed second at q2.
        Assert.Contains("2. Espada  q2 (OneHandedWeapon); registro: 0|15|0|0|0||||0|0|0||0", tela);
        // An unrelated item that the bench adds gets nothing.
        new InventoryGui().Fabricar(Player.m_localPlayer, "Escudo", p.Peca(2));
        Assert.Null(p.Registro(2));
    }

    [Fact]
    public void J15_DesligarOMod()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Fire=5", "peca OneHandedWeapon Machado Fire=30");
        p.Fundir("Machado", "Espada");
        // The mod is turned off through the file, and recarregar picks up the change.
        File.WriteAllText(Partida.Cfg, File.ReadAllText(Partida.Cfg).Replace("Ligado = true", "Ligado = false"));
        // The window, open until now, is forced closed and does not open again.
        string tela = p.Rodar("recarregar", "dica 1", "bolsa", "quadro", "tecla F7");
        // Turned off, the tooltip shows only Espada's own Fire 5 though the record stays stored,
        // no effect is applied, the window closes, and F7 does not open it.
        Assert.Equal("Espada  q1\nDano: Fire 5\n1. Espada  q1 (OneHandedWeapon); registro: 30|0|0|0|0||||0|0|0||0\nEfeitos: nenhum\n(janela fechada)\n(janela fechada)\n", tela);
        Assert.False(Plugin.Aberto);
    }
}
