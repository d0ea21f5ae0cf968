/*
 * Small working replacement for the parts of BepInEx, the plug-in loader, that the plug-in calls:
 * the plug-in attribute, the base class that gives each plug-in its config file and its log, the
 * config file itself (a plain cfg file at BepInEx/config/<GUID>.cfg under the working directory)
 * and a log that writes to the console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Names a plug-in. The GUID names its config file, and the name prefixes its log lines; the
    /// version is not read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID;
        public string Name;

        public BepInPlugin(string guid, string nome, string versao)
        {
            GUID = guid;
            Name = nome;
        }
    }

    /// <summary>
    /// Base of every plug-in. The config file and the log exist before Awake runs.
    /// </summary>
    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    /// <summary>
    /// A plug-in's log: each line goes to the console with the plug-in's name.
    /// </summary>
    public class ManualLogSource
    {
        private string fonte;

        public ManualLogSource(string fonte)
        {
            this.fonte = fonte;
        }

        public void LogInfo(object texto)
        {
            Console.WriteLine("[Info: " + fonte + "] " + texto);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A cfg file of "[Section]" headers and "Key = value" lines; lines starting with # are comments.
    /// </summary>
    public class ConfigFile
    {
        private string caminho;
        private Dictionary<string, string> lidos;
        private List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();

        public ConfigFile(string caminho)
        {
            this.caminho = caminho;
            lidos = Ler();
        }

        /// <summary>
        /// Takes the value from the file when the file has the key; otherwise the default, and the
        /// file is written again with the new entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string secao, string chave, T padrao, string descricao)
        {
            ConfigEntry<T> entrada = new ConfigEntry<T>(secao, chave, padrao, descricao);
            entradas.Add(entrada);
            string texto;
            if (lidos.TryGetValue(secao + "." + chave, out texto)) entrada.PorTexto(texto);
            else Salvar();
            return entrada;
        }

        /// <summary>
        /// Reads the file again, so that a value edited by hand takes effect in the running game.
        /// </summary>
        public void Reload()
        {
            lidos = Ler();
            for (int i = 0; i < entradas.Count; i++)
            {
                string texto;
                if (lidos.TryGetValue(entradas[i].Secao + "." + entradas[i].Chave, out texto)) entradas[i].PorTexto(texto);
            }
        }

        private Dictionary<string, string> Ler()
        {
            Dictionary<string, string> valores = new Dictionary<string, string>();
            if (!File.Exists(caminho)) return valores;
            string secao = "";
            string[] linhas = File.ReadAllLines(caminho);
            for (int i = 0; i < linhas.Length; i++)
            {
                string linha = linhas[i].Trim();
                if (linha == "" || linha.StartsWith("#")) continue;
                if (linha.StartsWith("[") && linha.EndsWith("]"))
                {
                    secao = linha.Substring(1, linha.Length - 2);
                    continue;
                }
                int igual = linha.IndexOf('=');
                if (igual > 0) valores[secao + "." + linha.Substring(0, igual).Trim()] = linha.Substring(igual + 1).Trim();
            }
            return valores;
        }

        /// <summary>
        /// Writes every bound entry, section by section in the order they were bound, each with its
        /// description and default.
        /// </summary>
        private void Salvar()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            string texto = "";
            List<string> secoes = new List<string>();
            for (int i = 0; i < entradas.Count; i++)
            {
                if (!secoes.Contains(entradas[i].Secao)) secoes.Add(entradas[i].Secao);
            }
            for (int s = 0; s < secoes.Count; s++)
            {
                texto += "[" + secoes[s] + "]\n";
                for (int i = 0; i < entradas.Count; i++)
                {
                    ConfigEntryBase e = entradas[i];
                    if (e.Secao != secoes[s]) continue;
                    texto += "\n## " + e.Descricao + "\n# Default value: " + e.Texto(true) + "\n" + e.Chave + " = " + e.Texto(false) + "\n";
                }
                texto += "\n";
            }
            File.WriteAllText(caminho, texto);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Secao;
        public string Chave;
        public string Descricao;

        /// <summary>
        /// Sets the value from the file's text; text that does not convert gives the default.
        /// </summary>
        public abstract void PorTexto(string texto);

        /// <summary>
        /// The value, or the default, as the file writes it.
        /// </summary>
        public abstract string Texto(bool padrao);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public T DefaultValue { get; }

        public ConfigEntry(string secao, string chave, T padrao, string descricao)
        {
            Secao = secao;
            Chave = chave;
            Descricao = descricao;
            DefaultValue = padrao;
            Value = padrao;
        }

        public override void PorTexto(string texto)
        {
            try { Value = (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture); }
            catch { Value = DefaultValue; }
        }

        public override string Texto(bool padrao)
        {
            object valor = padrao ? DefaultValue : Value;
            string texto = Convert.ToString(valor, CultureInfo.InvariantCulture);
            // Booleans are written in lower case, as they are typed.
            if (valor is bool) texto = texto.ToLowerInvariant();
            return texto;
        }
    }
}
