/*
 * Checks single rules of the plug-in. Most tests build a fresh Partida, add pieces with host
 * commands, merge them, and then read either the printed screen or the piece's record stored under
 * "renrivo.funde". The other tests call Plugin.AplicarRes, Plugin.LerGravado and Plugin.Bonus
 * directly, with no host. The record is one string of fields split by '|', in the order fogo,
 * gelo, raio, veneno, espirito, resistencias, equipar, ataque, bloqueio, defesa, aparar, parada,
 * adrenalina.
 */
using FundeAtributo;
using HarmonyLib;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class Regras
{
    [Fact]
    public void JanelaTeclaDesconhecidaEJogadorAusente()
    {
        // "f7" is no KeyCode name, so F7 opens.
        Partida p = new Partida("[Geral]\nLigado = true\nTecla = f7\n");
        Assert.StartsWith("Herança de Atributos\n", p.Rodar("tecla F7"));
        // With no local player, the next frame leaves the window closed even though F7 had just
        // opened it.
        Player.m_localPlayer = null;
        Assert.Equal("(janela fechada)\n", p.Rodar("quadro"));
        Assert.False(Plugin.Aberto);
    }

    /// <summary>
    /// Harmony prefix for Inventory.RemoveOneItem: setting __result to false and returning false
    /// skips the game's method, so the removal reports failure and the item stays in the bag.
    /// </summary>
    private static bool Recusar(ref bool __result)
    {
        __result = false;
        return false;
    }

    [Fact]
    public void FundirRecusas()
    {
        Partida p = new Partida();
        p.Rodar("peca OneHandedWeapon Espada Fire=5", "peca OneHandedWeapon Machado", "peca Shield Escudo bloqueio=10", "tecla F7");
        Assert.Contains(">> Escolhe duas peças diferentes.\n", p.Rodar("clicar Fundir"));
        Assert.Contains(">> Só arma com arma, roupa com roupa, e escudo com escudo.\n", p.Fundir("Espada", "Escudo"));
        Assert.Contains(">> Essa peça não tem atributo pra passar.\n", p.Fundir("Machado", "Espada"));
        // The donor left the bag (upgraded) after it was chosen: the choice is cleared.
        p.Rodar("clicar Limpar", "clicar Espada", "clicar Machado", "melhorar 1");
        string tela = p.Rodar("clicar Fundir");
        Assert.Contains(">> A peça não está mais na bolsa.\n", tela);
        Assert.Contains("Nenhuma peça doando.", tela);
        // The game refuses to take the donor out: the receiver gets nothing.
        Harmony h = new Harmony("testes");
        // The patch belongs to the "testes" owner and is taken off by that owner in finally, so
        // the plug-in's own patches stay and a failed assert leaves no refusal behind for later
        // tests.
        h.Patch(AccessTools.Method(typeof(Inventory), "RemoveOneItem"), new HarmonyMethod(typeof(Regras), nameof(Recusar)));
        try { Assert.Contains(">> Não deu pra tirar a peça que doa.\n", p.Fundir("Espada", "Machado")); }
        finally { h.UnpatchAll("testes"); }
        // After the upgrade the bag reads Machado, Escudo, Espada, so piece 1 is the receiver
        // Machado; it gets no record, and with the removal refused all three pieces remain.
        Assert.Null(p.Registro(1));
        Assert.Equal(3, Player.m_localPlayer.GetInventory().GetAllItems().Count);
    }

    [Fact]
    public void EscudoGuardaOMaiorDeCadaUm()
    {
        Partida p = new Partida();
        p.Rodar("peca Shield Broquel bloqueio=20 aparar=2", "peca Shield Escudo bloqueio=45 aparar=1.5 adrenalina=5");
        Assert.Contains(">> O escudo que ficou guarda o aparar, a adrenalina de aparo e a defesa mais alta.\n", p.Fundir("Broquel", "Escudo"));
        // Worked: bloqueio max(20, 45) = 45, aparar max(2, 1.5) = 2, adrenalina max(0, 5) = 5;
        // every other field stays 0 or empty.
        Assert.Equal("0|0|0|0|0||||45|0|2||5", p.Registro(1));
    }

    [Fact]
    public void ResistenciasSoAMaisForte()
    {
        Partida p = new Partida();
        p.Rodar("peca Hands Luva res=Fire=Resistant", "peca Shoulder Capa res=Fire=Immune,Pierce=SlightlyResistant,Slash=Weak,Blunt=Normal",
            "peca Legs Calca res=Fire=Resistant", "peca Chest Peitoral");
        p.Fundir("Luva", "Peitoral");
        p.Fundir("Capa", "Peitoral");
        p.Fundir("Calca", "Peitoral");
        // The donors bring Fire=Resistant, then Fire=Immune with Pierce, Slash and Blunt, then
        // Fire=Resistant again; only Fire=Immune and Pierce=SlightlyResistant end up in slot 5, so
        // Weak and Normal are dropped and a weaker later Fire does not replace Immune.
        Assert.Equal("Fire=Immune,Pierce=SlightlyResistant", p.Registro(1).Split('|')[5]);

        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        mods.m_fire = HitData.DamageModifier.Immune;
        // On existing modifiers, Fire stays Immune, Pierce=Weak leaves Normal in place, Frost
        // takes Resistant, and the unknown name Nada raises no error.
        Plugin.AplicarRes(ref mods, "Fire=Resistant,Pierce=Weak,Frost=Resistant,Nada=Immune");
        Assert.Equal(HitData.DamageModifier.Immune, mods.m_fire);
        Assert.Equal(HitData.DamageModifier.Normal, mods.m_pierce);
        Assert.Equal(HitData.DamageModifier.Resistant, mods.m_frost);
    }

    [Fact]
    public void RegistrosDe8_12E13Campos()
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData();
        item.m_customData["renrivo.funde"] = "1|2|3|4|x|Fire=Resistant|A|B";
        // In an 8-field record the unreadable "x" reads as 0, and the absent shield fields read as
        // 0 and a null parada.
        Plugin.Bonus b = Plugin.LerGravado(item);
        Assert.Equal(new float[] { 1, 2, 3, 4, 0 }, new[] { b.fogo, b.gelo, b.raio, b.veneno, b.espirito });
        Assert.Equal("Fire=Resistant|A|B|0|null", b.resistencias + "|" + b.equipar + "|" + b.ataque + "|" + b.bloqueio + "|" + (b.parada ?? "null"));
        item.m_customData["renrivo.funde"] = "0|0|0|0|0|||B|6|7|1.5|P";
        b = Plugin.LerGravado(item);
        Assert.Equal("6|7|1.5|P|0", b.bloqueio + "|" + b.defesa + "|" + b.aparar + "|" + b.parada + "|" + b.adrenalina);
        item.m_customData["renrivo.funde"] = "0|0|0|0|0|||B|6|7|1.5|P|9";
        Assert.Equal(9f, Plugin.LerGravado(item).adrenalina);
        item.m_customData["renrivo.funde"] = "1|2|3|4|5|Fire=Resistant|A";
        // With fewer than eight fields the whole record counts as empty, even though its values
        // are nonzero.
        Assert.False(Plugin.LerGravado(item).Tem());
    }

    [Fact]
    public void TemETexto()
    {
        Plugin.Bonus b = new Plugin.Bonus();
        b.fogo = 0.1f;
        b.aparar = 0.01f;
        // These small values leave Tem false; an aparar of 1 makes it true, yet Texto still prints
        // nothing.
        Assert.False(b.Tem());
        b.aparar = 1f;
        Assert.True(b.Tem());
        Assert.Equal("", b.Texto());

        new Partida().Rodar("efeito Sombra furtivo=0.2", "efeito Passo pericia=Sneak", "efeito Brilho");
        b = new Plugin.Bonus();
        b.espirito = 5.9f;
        b.fogo = 12.9f;
        b.bloqueio = 30f;
        b.aparar = 1.5f;
        b.resistencias = "Chop=Resistant,Frost=Immune";
        b.equipar = "Sombra,Brilho";
        b.ataque = "X";
        // Numbers are cut to whole units (5.9 gives 5, 12.9 gives 12), Frost prints as gelo while
        // Chop stays as it is, and Sombra and Passo both read as furtividade.
        Assert.Equal("espírito 5, fogo 12, defesa 30, aparar, resistência a Chop, gelo, furtividade, efeito herdado, efeito de ataque", b.Texto());
        b = new Plugin.Bonus();
        b.equipar = "Passo";
        Assert.Equal("furtividade", b.Texto());
    }

    [Fact]
    public void AparoSoSobeEEfeitoProprioFica()
    {
        Partida p = new Partida();
        p.Rodar("peca Shield Broquel aparar=2 adrenalina=10 parada=Atordoar res=Fire=Resistant",
            "peca Shield Escudo bloqueio=10 aparar=3 adrenalina=20 parada=Proprio res=Fire=Immune");
        p.Fundir("Broquel", "Escudo");
        string tela = p.Rodar("vestir 1", "bloquear Fire=40");
        // The receiver's higher aparar 3, its adrenalina 20 and its own parry effect Proprio win
        // over the donor's, and the shield keeps them after the block.
        Assert.Contains("Passou: nada; adrenalina 20; efeitos: Proprio\nEscudo depois: aparo 3x, adrenalina 20, efeito do aparo Proprio, resistências 1\n", tela);
    }
}
