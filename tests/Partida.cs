using System;
using System.IO;
using FundeAtributo;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One start of the example host in a fresh folder, as a new player would run it, with the
/// plug-in's patches from any earlier start taken off first.
/// </summary>
public class Partida
{
    public const string Cfg = "BepInEx/config/renrivo.HerancaDeAtributos.cfg";
    private StringWriter saida = new StringWriter();

    public Partida(string cfg = null)
    {
        string pasta = Path.Combine(Path.GetTempPath(), "heranca-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(pasta, "BepInEx/config"));
        Directory.SetCurrentDirectory(pasta);
        if (cfg != null) File.WriteAllText(Cfg, cfg);
        new Harmony("testes").UnpatchAll("renrivo.HerancaDeAtributos");
        Plugin.Aberto = false;
        Plugin.EfeitosLigados.Clear();
        Host = new Anfitriao(saida);
    }

    public Anfitriao Host { get; }

    /// <summary>
    /// Runs the commands and gives what they printed.
    /// </summary>
    public string Rodar(params string[] comandos)
    {
        saida.GetStringBuilder().Clear();
        for (int i = 0; i < comandos.Length; i++) Host.Executar(comandos[i]);
        return saida.ToString().Replace("\r", "");
    }

    public ItemDrop.ItemData Peca(int numero)
    {
        return Player.m_localPlayer.GetInventory().GetAllItems()[numero - 1];
    }

    public string Registro(int numero)
    {
        string registro;
        Peca(numero).m_customData.TryGetValue("renrivo.funde", out registro);
        return registro;
    }

    /// <summary>
    /// Opens the window, picks donor and receiver by name and merges them.
    /// </summary>
    public string Fundir(string doa, string recebe)
    {
        if (!Plugin.Aberto) Rodar("tecla F7");
        return Rodar("clicar Limpar", "clicar " + doa, "clicar " + recebe, "clicar Fundir");
    }
}
