/*
 * Adds a hotkey window for merging two pieces of gear. The chosen bonuses are recorded on the
 * receiving piece and then applied in damage, blocking, resistances, tooltips and upgrades.
 * Picking two items with Escolher and confirming with Fundir reads the donor's bonus (LerDoItem)
 * and merges it with what the receiver already has (Juntar). It removes the donor, then writes the
 * merged result as one pipe-separated string under the Chave key of m_customData (Gravar). Every
 * Harmony patch reads that string back through LerGravado, each time it is needed. Some patches
 * change shared item values only for the length of one game call, using depth counters, and
 * restore them afterwards. A static flag, Aberto, controls both the window and the input-blocking
 * patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace FundeAtributo
{
    /// <summary>
    /// The GUID passed to BepInPlugin is also the Harmony id used in Awake, and the version text is
    /// repeated in the startup log line.
    /// </summary>
    [BepInPlugin("renrivo.HerancaDeAtributos", "Herança de Atributos", "1.0.13")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key under which the merged bonus string lives in each item's m_customData. Gravar,
        /// LerGravado and GuardarPeca all depend on this exact key.
        /// </summary>
        private const string Chave = "renrivo.funde";
        /// <summary>
        /// Set in Awake. The static patch classes reach the Ligado config through this, so every
        /// patch returns early while it is still null.
        /// </summary>
        public static Plugin Inst;
        /// <summary>
        /// True while the window is shown. Update and OnGUI toggle it. The cursor, TakeInput and
        /// ZInput patches read it to take input away from the game.
        /// </summary>
        public static bool Aberto;
        private ConfigEntry<bool> Ligado;
        private ConfigEntry<string> Tecla;
        /// <summary>
        /// Names of the equip effects that ManterEfeitos has put on the player. It lets that method
        /// later remove only effects it added itself. Entries go away once no equipped piece
        /// records them.
        /// </summary>
        public static List<string> EfeitosLigados = new List<string>();
        /// <summary>
        /// The donor (origem) and receiver (destino) chosen in the window. Both are cleared after a
        /// merge, on Limpar, or when either one has left the inventory.
        /// </summary>
        private ItemDrop.ItemData origem;
        private ItemDrop.ItemData destino;
        private Vector2 rolagem;

        // -------------------------------------------------------------
        // O bônus de uma peça, tudo junto.
        // -------------------------------------------------------------
        public class Bonus
        {
            /// <summary>
            /// Elemental damage values. Each is raised to the larger of the recorded value and the
            /// game's own value, both when read (LerDoItem) and when dealt (AplicarDano).
            /// </summary>
            public float fogo;
            public float gelo;
            public float raio;
            public float veneno;
            public float espirito;
            public string resistencias; // "Pierce=Resistant,Fire=Immune"
            public string equipar;      // efeitos pessoais, separados por vírgula
            public string ataque;       // efeitos de ataque, separados por vírgula
            /// <summary>
            /// Block power, deflection force, the timed-block (parry) multiplier and the
            /// perfect-block adrenaline. Juntar keeps the larger value of each.
            /// </summary>
            public float bloqueio;
            public float defesa;
            public float aparar;
            public float adrenalina;
            public string parada;       // efeito se defender na hora exata

            /// <summary>
            /// True when any field holds a meaningful value. Floats must exceed 0.1, except aparar,
            /// which only needs 0.01. Strings must be non-empty. Fundir refuses donors for which
            /// this is false, and the tooltip patch adds nothing when it is false.
            /// </summary>
            public bool Tem()
            {
                if (fogo > 0.1f || gelo > 0.1f || raio > 0.1f || veneno > 0.1f || espirito > 0.1f) return true;
                if (bloqueio > 0.1f || defesa > 0.1f || aparar > 0.01f || adrenalina > 0.1f) return true;
                if (resistencias != null && resistencias != "") return true;
                if (equipar != null && equipar != "") return true;
                if (ataque != null && ataque != "") return true;
                if (parada != null && parada != "") return true;
                return false;
            }

            /// <summary>
            /// Builds the short comma-separated summary used in the window and in tooltips. Numbers
            /// are cut down to whole values, so 12.9 fire shows as "fogo 12". The defesa and parada
            /// fields are not included.
            /// </summary>
            public string Texto()
            {
                string frase = "";
                if (espirito > 0.1f) frase = Somar(frase, "espírito " + ((int)espirito));
                if (fogo > 0.1f) frase = Somar(frase, "fogo " + ((int)fogo));
                if (gelo > 0.1f) frase = Somar(frase, "gelo " + ((int)gelo));
                if (raio > 0.1f) frase = Somar(frase, "raio " + ((int)raio));
                if (veneno > 0.1f) frase = Somar(frase, "veneno " + ((int)veneno));
                if (bloqueio > 0.1f) frase = Somar(frase, "defesa " + ((int)bloqueio));
                // Parry is named without a number, and only above 1.05. A bonus with aparar 1.0
                // therefore passes Tem through the 0.01 test but adds nothing here.
                if (aparar > 1.05f) frase = Somar(frase, "aparar");
                if (adrenalina > 0.1f) frase = Somar(frase, "adrenalina " + ((int)adrenalina));
                if (resistencias != null && resistencias != "") frase = Somar(frase, NomeRes(resistencias));
                if (equipar != null && equipar != "") frase = Somar(frase, DescreverEfeitos(equipar));
                if (ataque != null && ataque != "") frase = Somar(frase, "efeito de ataque");
                return frase;
            }

            /// <summary>
            /// Joins pieces with ", " and leaves out the separator for the first piece, so the
            /// sentence never starts with a comma.
            /// </summary>
            private static string Somar(string texto, string pedaco)
            {
                if (texto == "") return pedaco;
                return texto + ", " + pedaco;
            }
        }

        // -------------------------------------------------------------
        // Começo.
        // -------------------------------------------------------------
        void Awake()
        {
            // Inst must be set before PatchAll, because the patches' Postfixes check Plugin.Inst.
            Inst = this;
            Ligado = Config.Bind("Geral", "Ligado", true, "Escudo com escudo: o que fica guarda o aparar, a adrenalina de aparo e a defesa mais alta. Roupa passa o efeito. So no seu jogo.");
            Tecla = Config.Bind("Geral", "Tecla", "F7", "Tecla que abre a janela.");
            // Reflection handle on InventoryGui's private upgrade-target field. It stays null if
            // that field does not exist, and GuardaMelhoria then skips the upgrade copy.
            CampoMelhoria = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic);
            Harmony h = new Harmony("renrivo.HerancaDeAtributos");
            // Applies every [HarmonyPatch] nested class in this assembly, which includes all the
            // patch classes below.
            h.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Herança de Atributos 1.0.13");
        }

        // -------------------------------------------------------------
        // Abre e fecha a janela.
        // -------------------------------------------------------------
        void Update()
        {
            // When the feature is off or no local player exists, the window is forced closed, so
            // the input-blocking patches stop swallowing input.
            if (!Ligado.Value || Player.m_localPlayer == null)
            {
                if (Aberto) Aberto = false;
                return;
            }
            // The configured key is parsed again every frame, so a changed config value takes
            // effect without a restart.
            if (Input.GetKeyDown(LerTecla())) Aberto = !Aberto;
            // Escape only closes the window and never opens it.
            if (Aberto && Input.GetKeyDown(KeyCode.Escape)) Aberto = false;
            // Runs every frame while enabled, keeping the recorded equip effects in step with
            // whatever is currently equipped.
            ManterEfeitos(Player.m_localPlayer);
        }

        private KeyCode LerTecla()
        {
            // Enum.Parse here is case-sensitive. A value such as "f7" or any unknown name throws
            // and falls back to F7.
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), Tecla.Value); }
            catch { return KeyCode.F7; }
        }

        // -------------------------------------------------------------
        // O desenho. Texto branco em cima de um fundo preto um pouco
        // transparente.
        // -------------------------------------------------------------
        private static Texture2D fundo;
        private static GUIStyle titulo;
        private static GUIStyle texto;

        /// <summary>
        /// Lazily creates a single-pixel texture and caches it. GUI.DrawTexture stretches it over
        /// the whole window rectangle.
        /// </summary>
        private static Texture2D Fundo()
        {
            if (fundo != null) return fundo;
            fundo = new Texture2D(1, 1);
            fundo.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.06f, 0.96f));
            fundo.Apply();
            return fundo;
        }

        private static void GarantirEstilo()
        {
            // Styles are built on first use inside OnGUI because GUI.skin is only available during
            // GUI calls. The texto check also covers titulo, since both are created together.
            if (texto != null) return;
            texto = new GUIStyle(GUI.skin.label);
            texto.fontSize = 16;
            texto.wordWrap = true;
            texto.richText = false;
            texto.normal.textColor = Color.white;
            texto.padding = new RectOffset(0, 0, 2, 8);
            // The title style copies texto, so it inherits the white colour, word wrap and plain
            // text, and changes only size and padding.
            titulo = new GUIStyle(texto);
            titulo.fontSize = 22;
            titulo.padding = new RectOffset(0, 0, 0, 10);
        }

        // Uma linha de texto, com a altura que ele pede — nunca corta.
        private static void Linha(string frase, GUIStyle estilo, float largura)
        {
            // Measures the wrapped height at the given width, so long sentences grow downwards
            // instead of being cut off.
            float altura = estilo.CalcHeight(new GUIContent(frase), largura);
            // Minimum height is font size plus 8: 24 for the 16-point body text and 30 for the
            // 22-point title.
            if (altura < estilo.fontSize + 8f) altura = estilo.fontSize + 8f;
            GUILayout.Label(frase, estilo, GUILayout.Width(largura), GUILayout.Height(altura));
        }

        /// <summary>
        /// Draws the window each GUI pass: title and help lines, a scrollable list of eligible
        /// items, the selection summary and three buttons. Clicks go to Escolher, Fundir or the
        /// reset and close logic.
        /// </summary>
        void OnGUI()
        {
            // Same gate as Update, so nothing is drawn once the feature is disabled or the player
            // is gone.
            if (!Aberto || !Ligado.Value || Player.m_localPlayer == null) return;
            GarantirEstilo();

            const float larguraTexto = 520f;
            const float larguraJanela = larguraTexto + 32f;
            // The window is 552 by 700 at the top-left corner. The layout area below is inset 16
            // horizontally and 14 vertically, and loses 28 of height, leaving 520 by 672 for
            // content.
            Rect janela = new Rect(20, 20, larguraJanela, 700);
            GUI.DrawTexture(janela, Fundo());
            GUILayout.BeginArea(new Rect(janela.x + 16, janela.y + 14, larguraTexto, janela.height - 28));
            Linha("Herança de Atributos", titulo, larguraTexto);
            Linha("Elmo, peitoral, calça, capa e luva passam o efeito entre si.", texto, larguraTexto);
            Linha("Escudo: primeiro o que some, depois o que fica. O que fica guarda o aparar, a adrenalina de aparo e a defesa mais alta.", texto, larguraTexto);

            // Lista das peças que podem doar ou receber.
            List<ItemDrop.ItemData> itens = Itens(Player.m_localPlayer);
            // A fixed 280-pixel list height keeps the summary and buttons in place however many
            // items the inventory holds.
            rolagem = GUILayout.BeginScrollView(rolagem, GUILayout.Height(280));
            for (int i = 0; i < itens.Count; i++)
            {
                ItemDrop.ItemData item = itens[i];
                string marca = "";
                // Markers show which item will donate and which will receive. Reference equality
                // is used, so two identical stacks are told apart.
                if (item == origem) marca = "  [doa]";
                else if (item == destino) marca = "  [recebe]";
                if (GUILayout.Button(Nome(item) + marca)) Escolher(item);
            }
            GUILayout.EndScrollView();

            // Summary text changes with the selection state and, once both are chosen, previews
            // what the donor will pass.
            Linha(Resumo(), texto, larguraTexto);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Fundir", GUILayout.Height(34))) Fundir(Player.m_localPlayer);
            // Reset clears only the selection. Nothing on the items is changed.
            if (GUILayout.Button("Limpar", GUILayout.Height(34))) { origem = null; destino = null; }
            if (GUILayout.Button("Fechar", GUILayout.Height(34))) Aberto = false;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // -------------------------------------------------------------
        // A janela, e as duas etapas do clique: primeiro duas partes são
        // escolhidas no inventário (uma doa, outra recebe), e depois o botão
        // Fundir leva o atributo e tira a parte que doa.
        // -------------------------------------------------------------
        private void Escolher(ItemDrop.ItemData item)
        {
            // The first click picks the donor. Clicking the donor again keeps it, and if it had
            // been the receiver the receiver is cleared. Every other click replaces the receiver,
            // so changing the donor needs Limpar first.
            if (origem == null || origem == item)
            {
                origem = item;
                if (destino == item) destino = null;
            }
            else destino = item;
        }

        /// <summary>
        /// Three states: no donor, donor only, or both chosen. Only the last shows the preview from
        /// TextoPassa.
        /// </summary>
        private string Resumo()
        {
            if (origem == null) return "Nenhuma peça doando.";
            if (destino == null) return "Doa: " + Nome(origem) + ". Escolhe quem recebe.";
            return "Doa: " + Nome(origem) + "  ->  Recebe: " + Nome(destino) + "\n" + TextoPassa(origem);
        }

        /// <summary>
        /// Validates the selection, computes the merged bonus, removes the donor and records the
        /// result on the receiver, in that order. Any failed check returns before anything is
        /// changed, except the stale-item case, which also clears the selection.
        /// </summary>
        private void Fundir(Player jogador)
        {
            if (origem == null || destino == null || origem == destino)
            {
                Avisar(jogador, "Escolhe duas peças diferentes.");
                return;
            }
            // Items may have been dropped, used or moved while the window was open, so both must
            // still be in this inventory.
            if (!jogador.GetInventory().ContainsItem(origem) || !jogador.GetInventory().ContainsItem(destino))
            {
                Avisar(jogador, "A peça não está mais na bolsa.");
                origem = null; destino = null;
                return;
            }
            // Family 0 covers items that are neither weapon, shield nor armour. Example: a helmet
            // (3) with a cape (3) passes, while a sword (1) with a shield (2) is refused.
            if (Familia(origem) == 0 || Familia(origem) != Familia(destino))
            {
                Avisar(jogador, "Só arma com arma, roupa com roupa, e escudo com escudo.");
                return;
            }

            // LerDoItem combines the donor's recorded bonus with its live game stats, so an
            // already-merged donor passes on what it inherited as well.
            Bonus doado = LerDoItem(origem);
            if (!doado.Tem())
            {
                Avisar(jogador, "Essa peça não tem atributo pra passar.");
                return;
            }

            // O que a outra já tinha e o que foi doado se juntam.
            Bonus jaTinha = LerGravado(destino);
            // Only shields fold their own live stats into the base. With a native parry of 1.5 and
            // a donor's 2.0, the result is 2.0. With native block 30 and donor block 45, the
            // result is 45.
            if (Familia(destino) == 2) jaTinha = Juntar(jaTinha, LerDoItem(destino));
            // For weapons and armour, only previously recorded values and the donor's are merged.
            // The receiver's native stats are left to the game and the Harmony getters.
            Bonus ficara = Juntar(jaTinha, doado);

            // The donor is unequipped before removal, so the player is not left wearing an item
            // that is no longer in the inventory.
            if (origem.m_equipped) jogador.UnequipItem(origem, false);
            // Removal comes before recording, so a failed removal leaves the receiver unchanged.
            if (!jogador.GetInventory().RemoveOneItem(origem))
            {
                Avisar(jogador, "Não deu pra tirar a peça que doa.");
                return;
            }

            // Overwrites the whole record under Chave with the merged bonus.
            Gravar(destino, ficara);
            if (Familia(destino) == 2) Avisar(jogador, "O escudo que ficou guarda o aparar, a adrenalina de aparo e a defesa mais alta.");
            else Avisar(jogador, "Atributo passado pra " + Nome(destino) + ".");
            origem = null;
            destino = null;
            // Called right away so that equip effects inherited by an item being worn apply
            // without waiting for the next frame.
            ManterEfeitos(jogador);
        }

        /// <summary>
        /// Shows a centre-screen message to this player.
        /// </summary>
        private static void Avisar(Player jogador, string texto)
        {
            jogador.Message(MessageHud.MessageType.Center, texto);
        }

        // -------------------------------------------------------------
        // Quem pode doar com quem. Só peça da mesma família.
        // -------------------------------------------------------------
        private static int Familia(ItemDrop.ItemData item)
        {
            // Null item or shared data counts as not mergeable (0). Itens and Fundir rely on 0
            // meaning excluded.
            if (item == null || item.m_shared == null) return 0;
            ItemDrop.ItemData.ItemType tipo = item.m_shared.m_itemType;
            if (tipo == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || tipo == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || tipo == ItemDrop.ItemData.ItemType.Bow
                || tipo == ItemDrop.ItemData.ItemType.Torch
                || tipo == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return 1;
            // Shields are their own family, 2. Fundir, AoResistencia and the merge use this to
            // give shields parry-only treatment.
            if (tipo == ItemDrop.ItemData.ItemType.Shield) return 2;
            if (tipo == ItemDrop.ItemData.ItemType.Helmet
                || tipo == ItemDrop.ItemData.ItemType.Chest
                || tipo == ItemDrop.ItemData.ItemType.Legs
                || tipo == ItemDrop.ItemData.ItemType.Shoulder
                || tipo == ItemDrop.ItemData.ItemType.Hands) return 3;
            // Every other item type, such as consumables or materials, returns 0 and never appears
            // in the window.
            return 0;
        }

        // Toda peça do inventário que pode ser doadora ou recebedora.
        private static List<ItemDrop.ItemData> Itens(Player jogador)
        {
            // Keeps inventory order and drops every item whose family is 0.
            List<ItemDrop.ItemData> todos = jogador.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> lista = new List<ItemDrop.ItemData>();
            for (int i = 0; i < todos.Count; i++)
            {
                if (Familia(todos[i]) == 0) continue;
                lista.Add(todos[i]);
            }
            return lista;
        }

        /// <summary>
        /// Localises the token name when localisation is ready, then adds the quality level, so the
        /// same piece at quality 2 reads with "q2".
        /// </summary>
        private static string Nome(ItemDrop.ItemData item)
        {
            string texto = item.m_shared.m_name;
            if (Localization.instance != null) texto = Localization.instance.Localize(texto);
            // The quality suffix tells apart otherwise identical names in the list and messages.
            return texto + "  q" + item.m_quality;
        }

        // O bônus real de uma peça: de cada atributo, o maior entre o que o
        // jogo calcula e o que já está gravado nela.
        private static Bonus LerDoItem(ItemDrop.ItemData item)
        {
            // Starts from the recorded bonus and raises each field to the item's live value. With
            // recorded fire 20 and live fire 35 the result is 35. GetDamage is itself patched, so
            // its live value already includes the recorded one.
            Bonus extra = LerGravado(item);
            HitData.DamageTypes d = item.GetDamage();
            extra.fogo = Maior(extra.fogo, d.m_fire);
            extra.gelo = Maior(extra.gelo, d.m_frost);
            extra.raio = Maior(extra.raio, d.m_lightning);
            extra.veneno = Maior(extra.veneno, d.m_poison);
            extra.espirito = Maior(extra.espirito, d.m_spirit);
            if (item.m_shared.m_damageModifiers != null)
            {
                for (int i = 0; i < item.m_shared.m_damageModifiers.Count; i++)
                {
                    HitData.DamageModPair par = item.m_shared.m_damageModifiers[i];
                    // Only modifiers of strength 3 or more, SlightlyResistant and above, are
                    // carried over. Weaknesses and Normal are never inherited.
                    if (Forca(par.m_modifier) < 3) continue;
                    extra.resistencias = PorRes(extra.resistencias, par.m_type, par.m_modifier);
                }
            }
            // Both the item's equip effect and its set effect become personal effects. The attack
            // and perfect-block effects keep their own lists.
            extra.equipar = Acrescentar(extra.equipar, NomeEfeito(item.m_shared.m_equipStatusEffect));
            extra.equipar = Acrescentar(extra.equipar, NomeEfeito(item.m_shared.m_setStatusEffect));
            extra.ataque = Acrescentar(extra.ataque, NomeEfeito(item.m_shared.m_attackStatusEffect));
            // Block power and deflection also come through patched getters, so they already
            // reflect any recorded value.
            extra.bloqueio = Maior(extra.bloqueio, item.GetBaseBlockPower());
            extra.defesa = Maior(extra.defesa, item.GetDeflectionForce());
            // Timed-block bonus and perfect-block adrenaline are read from shared data. During a
            // block or tooltip, those values may hold the temporarily raised ones.
            extra.aparar = Maior(extra.aparar, item.m_shared.m_timedBlockBonus);
            extra.adrenalina = Maior(extra.adrenalina, item.m_shared.m_perfectBlockAdrenaline);
            extra.parada = Acrescentar(extra.parada, NomeEfeito(item.m_shared.m_perfectBlockStatusEffect));
            return extra;
        }

        /// <summary>
        /// Returns b on ties. Used everywhere a bonus keeps the stronger of two numbers.
        /// </summary>
        private static float Maior(float a, float b)
        {
            if (a > b) return a;
            return b;
        }

        // Junta dois bônus: de cada atributo fica o maior. Resistência entre
        // tipos diferentes acumula; no mesmo tipo fica a mais forte.
        private static Bonus Juntar(Bonus ja, Bonus extra)
        {
            // Builds a fresh Bonus, so neither input is changed.
            Bonus b = new Bonus();
            b.fogo = Maior(ja.fogo, extra.fogo);
            b.gelo = Maior(ja.gelo, extra.gelo);
            b.raio = Maior(ja.raio, extra.raio);
            b.veneno = Maior(ja.veneno, extra.veneno);
            b.espirito = Maior(ja.espirito, extra.espirito);
            // Resistances merge by type through MesclarRes. Effect lists are joined without
            // duplicates.
            b.resistencias = MesclarRes(ja.resistencias, extra.resistencias);
            b.equipar = JuntarNomes(ja.equipar, extra.equipar);
            b.ataque = JuntarNomes(ja.ataque, extra.ataque);
            b.bloqueio = Maior(ja.bloqueio, extra.bloqueio);
            b.defesa = Maior(ja.defesa, extra.defesa);
            b.aparar = Maior(ja.aparar, extra.aparar);
            b.adrenalina = Maior(ja.adrenalina, extra.adrenalina);
            b.parada = JuntarNomes(ja.parada, extra.parada);
            return b;
        }

        /// <summary>
        /// Pushes each type=modifier pair of b into a through PorRes. Malformed pairs and names
        /// that fail Enum.Parse are skipped silently.
        /// </summary>
        private static string MesclarRes(string a, string b)
        {
            string frase = a;
            // A null b becomes empty, giving one empty piece that the length check then skips.
            string[] partes = (b ?? "").Split(',');
            for (int i = 0; i < partes.Length; i++)
            {
                string[] par = partes[i].Split('=');
                if (par.Length != 2 || par[0] == "") continue;
                try
                {
                    HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), par[0]);
                    HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                    frase = PorRes(frase, tipo, mod);
                }
                catch { }
            }
            return frase;
        }

        // A resistência só entra se for mais forte que a que já existe.
        // No mesmo tipo, a maior; tipos diferentes, os dois vão juntos.
        private static string PorRes(string atual, HitData.DamageType tipo, HitData.DamageModifier mod)
        {
            // Weak modifiers are ignored, so the string only ever holds resistances of strength 3
            // or more.
            if (Forca(mod) < 3) return atual;
            string tipoNome = tipo.ToString();
            string modNome = mod.ToString();
            int novaForca = Forca(mod);
            // Rebuilds the list entry by entry. Example: "Fire=Resistant" with Fire Immune becomes
            // "Fire=Immune". With Pierce Resistant, it becomes "Fire=Resistant,Pierce=Resistant".
            string[] partes = (atual ?? "").Split(',');
            string frase = "";
            bool achei = false;
            for (int i = 0; i < partes.Length; i++)
            {
                string[] par = partes[i].Split('=');
                if (par.Length != 2 || par[0] == "") continue;
                string pedaco = partes[i];
                // Only the entry for the same type can be replaced, and only by a strictly
                // stronger modifier, so a tie keeps the old text.
                if (par[0] == tipoNome)
                {
                    achei = true;
                    try
                    {
                        HitData.DamageModifier velha = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                        if (novaForca > Forca(velha)) pedaco = tipoNome + "=" + modNome;
                    }
                    catch { pedaco = tipoNome + "=" + modNome; }
                }
                if (frase != "") frase += ",";
                frase += pedaco;
            }
            // Types not yet present are appended at the end.
            if (!achei)
            {
                if (frase != "") frase += ",";
                frase += tipoNome + "=" + modNome;
            }
            return frase;
        }

        // Quanto vale uma resistência. Mais alto é mais forte.
        private static int Forca(HitData.DamageModifier mod)
        {
            // Order used by every comparison: Immune 6, VeryResistant 5, Resistant 4,
            // SlightlyResistant 3, Ignore 2, Normal 1, SlightlyWeak 0, Weak -1.
            if (mod == HitData.DamageModifier.Immune) return 6;
            if (mod == HitData.DamageModifier.VeryResistant) return 5;
            if (mod == HitData.DamageModifier.Resistant) return 4;
            if (mod == HitData.DamageModifier.SlightlyResistant) return 3;
            if (mod == HitData.DamageModifier.Ignore) return 2;
            if (mod == HitData.DamageModifier.Normal) return 1;
            if (mod == HitData.DamageModifier.SlightlyWeak) return 0;
            if (mod == HitData.DamageModifier.Weak) return -1;
            // Any other modifier counts as the weakest, -2.
            return -2;
        }

        // -------------------------------------------------------------
        // O que fica gravado em cada peça.
        // -------------------------------------------------------------
        private static void Gravar(ItemDrop.ItemData item, Bonus bonus)
        {
            // Creates the dictionary when the item has none yet, so the write below cannot fail on
            // null.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            // Field order is fixed: five damages, resistances, equip, attack, block, deflection,
            // parry, perfect-block effect, adrenaline. LerGravado reads by these positions, so new
            // fields may only be appended.
            item.m_customData[Chave] = Num(bonus.fogo) + "|" + Num(bonus.gelo) + "|" + Num(bonus.raio)
                + "|" + Num(bonus.veneno) + "|" + Num(bonus.espirito) + "|" + Limpo(bonus.resistencias)
                + "|" + Limpo(bonus.equipar) + "|" + Limpo(bonus.ataque) + "|" + Num(bonus.bloqueio)
                + "|" + Num(bonus.defesa) + "|" + Num(bonus.aparar) + "|" + Limpo(bonus.parada)
                + "|" + Num(bonus.adrenalina);
        }

        private static string Num(float valor)
        {
            // Invariant culture keeps the decimal point stable across locales, so 12.5 is stored
            // as "12.5" and reads back the same.
            return valor.ToString(CultureInfo.InvariantCulture);
        }

        private static string Limpo(string texto)
        {
            // Null strings are stored as empty, so every field position stays present.
            if (texto == null) return "";
            return texto;
        }

        /// <summary>
        /// Parses the record written by Gravar. Missing, null or too-short records yield an
        /// all-zero Bonus, so callers never need a null check.
        /// </summary>
        public static Bonus LerGravado(ItemDrop.ItemData item)
        {
            Bonus b = new Bonus();
            if (item == null || item.m_customData == null) return b;
            string valor;
            // Any item without the key simply has no bonus.
            if (!item.m_customData.TryGetValue(Chave, out valor) || valor == null) return b;
            string[] p = valor.Split('|');
            // Fewer than 8 fields is treated as no record at all.
            if (p.Length < 8) return b;
            b.fogo = Numero(p[0]);
            b.gelo = Numero(p[1]);
            b.raio = Numero(p[2]);
            b.veneno = Numero(p[3]);
            b.espirito = Numero(p[4]);
            b.resistencias = p[5];
            b.equipar = p[6];
            b.ataque = p[7];
            // Records with 8 fields carry no block fields. With 12 they add block, deflection,
            // parry and perfect-block effect, and with 13 adrenaline. Missing fields stay zero or
            // null.
            if (p.Length >= 12)
            {
                b.bloqueio = Numero(p[8]);
                b.defesa = Numero(p[9]);
                b.aparar = Numero(p[10]);
                b.parada = p[11];
            }
            if (p.Length >= 13) b.adrenalina = Numero(p[12]);
            return b;
        }

        /// <summary>
        /// Empty or unparsable text becomes 0, which every threshold treats as no bonus.
        /// </summary>
        private static float Numero(string texto)
        {
            float valor;
            if (float.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)) return valor;
            return 0f;
        }

        // -------------------------------------------------------------
        // O que cada peça daria pra outra.
        // -------------------------------------------------------------
        private static string TextoPassa(ItemDrop.ItemData item)
        {
            // Uses the same reading as Fundir, so the preview matches what a merge would record.
            Bonus b = LerDoItem(item);
            if (!b.Tem()) return "Nada pra passar.";
            return "Passa: " + b.Texto();
        }

        // -------------------------------------------------------------
        // Os efeitos pessoais gravados nas peças vestidas ficam ligados no
        // jogador; os que nenhuma peça pede mais saem.
        // -------------------------------------------------------------
        private static void ManterEfeitos(Player jogador)
        {
            // First gathers, without duplicates, every equip-effect name recorded on currently
            // equipped items.
            List<string> queria = new List<string>();
            List<ItemDrop.ItemData> vestido = jogador.GetInventory().GetEquippedItems();
            for (int i = 0; i < vestido.Count; i++)
            {
                Bonus b = LerGravado(vestido[i]);
                AdicionarNomes(queria, b.equipar);
            }

            // Returns before changing anything when the status effect manager is not available.
            SEMan man = jogador.GetSEMan();
            if (man == null) return;

            // O que nenhuma peça pede mais sai, a não ser que a própria roupa
            // já o traga de fábrica.
            for (int i = EfeitosLigados.Count - 1; i >= 0; i--)
            {
                // Walks backwards because RemoveAt shifts later entries. An effect is kept if
                // still wanted or if worn gear already grants it natively, so a native effect is
                // not stripped.
                if (queria.Contains(EfeitosLigados[i])) continue;
                if (EfeitoNativo(jogador, EfeitosLigados[i])) continue;
                StatusEffect efeito = AcharEfeito(EfeitosLigados[i]);
                if (efeito != null) man.RemoveStatusEffect(efeito, true);
                EfeitosLigados.RemoveAt(i);
            }

            // Adds each wanted effect that resolves in ObjectDB and is not yet active, and records
            // its name so a later pass can remove it.
            for (int i = 0; i < queria.Count; i++)
            {
                StatusEffect efeito = AcharEfeito(queria[i]);
                if (efeito == null) continue;
                // An effect already active, from an earlier pass or another source, is left as it
                // is. Only one added here is tracked, so another source's effect is never taken off.
                if (man.HaveStatusEffect(efeito)) continue;
                man.AddStatusEffect(efeito, false);
                if (!EfeitosLigados.Contains(queria[i])) EfeitosLigados.Add(queria[i]);
            }
        }

        // Se o efeito já vem de fábrica no que o jogador veste.
        private static bool EfeitoNativo(Player jogador, string nome)
        {
            // Checks only the equip and set effects of worn items, matching either the display or
            // the prefab name.
            if (jogador == null || jogador.GetInventory() == null) return false;
            if (nome == null || nome == "") return false;
            List<ItemDrop.ItemData> vestido = jogador.GetInventory().GetEquippedItems();
            for (int i = 0; i < vestido.Count; i++)
            {
                ItemDrop.ItemData item = vestido[i];
                if (item == null || item.m_shared == null) continue;
                if (EfeitoEh(item.m_shared.m_equipStatusEffect, nome)) return true;
                if (EfeitoEh(item.m_shared.m_setStatusEffect, nome)) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches on either name, because NomeEfeito may have recorded both.
        /// </summary>
        private static bool EfeitoEh(StatusEffect efeito, string nome)
        {
            if (efeito == null || nome == null || nome == "") return false;
            if (efeito.m_name == nome) return true;
            if (efeito.name == nome) return true;
            return false;
        }

        /// <summary>
        /// Turns the stored resistance string into a short phrase, translating the common damage
        /// type names. Unrecognised names such as Chop stay as written.
        /// </summary>
        private static string NomeRes(string res)
        {
            string frase = "";
            string[] partes = res.Split(',');
            for (int i = 0; i < partes.Length; i++)
            {
                string[] par = partes[i].Split('=');
                if (par.Length != 2 || par[0] == "") continue;
                string tipo = par[0];
                if (tipo == "Pierce") tipo = "perfuração";
                else if (tipo == "Slash") tipo = "corte";
                else if (tipo == "Blunt") tipo = "contusão";
                else if (tipo == "Fire") tipo = "fogo";
                else if (tipo == "Frost") tipo = "gelo";
                else if (tipo == "Lightning") tipo = "raio";
                else if (tipo == "Poison") tipo = "veneno";
                else if (tipo == "Spirit") tipo = "espírito";
                if (frase != "") frase += ", ";
                frase += tipo;
            }
            // If no pair parsed, the bare word is returned so the summary still shows something.
            if (frase == "") return "resistência";
            return "resistência a " + frase;
        }

        // O nome do StatusEffect pode vir de 2 lugares: m_name (nome que o jogo
        // mostra no tooltip) ou name (o prefab no ObjectDB). Quando os dois
        // existem e são diferentes, vão os dois.
        private static string NomeEfeito(StatusEffect efeito)
        {
            // With no effect the result is empty, and Acrescentar then adds nothing.
            if (efeito == null) return "";
            string nomeComum = efeito.m_name != null ? efeito.m_name : "";
            string nomePrefab = efeito.name != null ? efeito.name : "";
            // Returning "display,prefab" puts both names into the comma list, and either one
            // resolves to the same effect in AcharEfeito.
            if (nomeComum != "" && nomePrefab != "" && nomeComum != nomePrefab)
                return nomeComum + "," + nomePrefab;
            if (nomeComum != "") return nomeComum;
            return nomePrefab;
        }

        /// <summary>
        /// Merges two comma lists by appending to a the names of b that are missing.
        /// </summary>
        private static string JuntarNomes(string a, string b)
        {
            return Acrescentar(a, b);
        }

        // Coloca os nomes novos na lista que já existia, só os que faltam.
        private static string Acrescentar(string lista, string nomes)
        {
            // Keeps the order of the existing list and appends new names in their given order, so
            // the first name stays first. TrocaParada and TrocaEfeito both use that first name.
            string frase = lista != null ? lista : "";
            if (nomes == null || nomes == "") return frase;
            string[] pedacos = nomes.Split(',');
            for (int i = 0; i < pedacos.Length; i++)
            {
                string nome = pedacos[i];
                // Empty pieces and exact duplicates, which are case-sensitive, are skipped.
                if (nome == "" || ContemNome(frase, nome)) continue;
                if (frase != "") frase += ",";
                frase += nome;
            }
            return frase;
        }

        /// <summary>
        /// Exact, case-sensitive membership test on a comma list.
        /// </summary>
        private static bool ContemNome(string lista, string nome)
        {
            if (lista == null || lista == "") return false;
            string[] pedacos = lista.Split(',');
            for (int i = 0; i < pedacos.Length; i++)
            {
                if (pedacos[i] == nome) return true;
            }
            return false;
        }

        // Põe na lista os nomes que ainda faltam nela.
        private static void AdicionarNomes(List<string> quer, string nomes)
        {
            // Same de-duplication as Acrescentar, but into a List used by ManterEfeitos.
            if (nomes == null || nomes == "") return;
            string[] pedacos = nomes.Split(',');
            for (int i = 0; i < pedacos.Length; i++)
            {
                if (pedacos[i] == "") continue;
                if (!quer.Contains(pedacos[i])) quer.Add(pedacos[i]);
            }
        }

        // Frase curta pro tooltip das roupas.
        private static string DescreverEfeitos(string nomes)
        {
            // Sorts the names into stealth and anything else, and returns at most two fixed words.
            // The actual effect names are never shown.
            bool furtivo = false;
            bool outro = false;
            string[] pedacos = nomes.Split(',');
            for (int i = 0; i < pedacos.Length; i++)
            {
                if (pedacos[i] == "") continue;
                if (EhFurtividade(pedacos[i])) furtivo = true;
                else outro = true;
            }
            string frase = "";
            if (furtivo) frase = "furtividade";
            if (outro)
            {
                if (frase != "") frase += ", ";
                frase += "efeito herdado";
            }
            return frase;
        }

        private static bool EhFurtividade(string nome)
        {
            // Cheap substring checks on the lower-cased name come first. Only when none of them
            // match is the effect looked up in ObjectDB.
            string n = nome.ToLower();
            if (n.IndexOf("sneak") >= 0 || n.IndexOf("troll") >= 0 || n.IndexOf("stealth") >= 0 || n.IndexOf("furt") >= 0) return true;
            StatusEffect efeito = AcharEfeito(nome);
            // Only SE_Stats effects can be judged by their stats. Any other effect type is not
            // counted as stealth here.
            SE_Stats stats = efeito as SE_Stats;
            if (stats == null) return false;
            if (stats.m_stealthModifier > 0.01f) return true;
            // An effect that raises the Sneak skill through either skill slot also counts as
            // stealth.
            if (stats.m_skillLevel == Skills.SkillType.Sneak || stats.m_skillLevel2 == Skills.SkillType.Sneak) return true;
            return false;
        }

        // Busca por m_name e por name.
        public static StatusEffect AcharEfeito(string nome)
        {
            // Returns null until ObjectDB exists, so callers made before the world loads simply
            // find nothing.
            if (nome == null || nome == "" || ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return null;
            List<StatusEffect> lista = ObjectDB.instance.m_StatusEffects;
            for (int i = 0; i < lista.Count; i++)
            {
                StatusEffect efeito = lista[i];
                if (efeito == null) continue;
                // Returns the first match, checking the display name and then the prefab name for
                // each effect in list order.
                if (efeito.m_name == nome) return efeito;
                if (efeito.name == nome) return efeito;
            }
            return null;
        }

        // -------------------------------------------------------------
        // O que a peça faz bater mais forte ou se resguardar mais.
        // O que vale é o que está gravado na peça, se for maior.
        // -------------------------------------------------------------
        public static void AplicarDano(ref HitData.DamageTypes dano, Bonus bonus)
        {
            // Each element is only raised, never lowered. Game fire 0 with recorded fire 30 gives
            // 30, and game fire 50 with recorded 30 stays 50.
            if (bonus.fogo > dano.m_fire) dano.m_fire = bonus.fogo;
            if (bonus.gelo > dano.m_frost) dano.m_frost = bonus.gelo;
            if (bonus.raio > dano.m_lightning) dano.m_lightning = bonus.raio;
            if (bonus.veneno > dano.m_poison) dano.m_poison = bonus.veneno;
            if (bonus.espirito > dano.m_spirit) dano.m_spirit = bonus.espirito;
        }

        // A resistência só entra se a que o jogador já tem é mais fraca.
        public static void AplicarRes(ref HitData.DamageModifiers mods, string res)
        {
            // Applies each recorded pair onto the player's combined modifiers when the pair is
            // stronger than what is already there.
            if (res == null || res == "") return;
            string[] partes = res.Split(',');
            for (int i = 0; i < partes.Length; i++)
            {
                string[] par = partes[i].Split('=');
                if (par.Length != 2) continue;
                try
                {
                    HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), par[0]);
                    HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                    // Only strictly stronger modifiers replace. Normal Fire (1) with recorded Fire
                    // Resistant (4) becomes Resistant. An existing Immune is never downgraded.
                    if (Forca(mod) <= Forca(LerMod(mods, tipo))) continue;
                    EscreverMod(ref mods, tipo, mod);
                }
                catch { }
            }
        }

        /// <summary>
        /// Maps a damage type to its field in DamageModifiers. Types not listed read as Normal.
        /// </summary>
        private static HitData.DamageModifier LerMod(HitData.DamageModifiers mods, HitData.DamageType tipo)
        {
            if (tipo == HitData.DamageType.Blunt) return mods.m_blunt;
            if (tipo == HitData.DamageType.Slash) return mods.m_slash;
            if (tipo == HitData.DamageType.Pierce) return mods.m_pierce;
            if (tipo == HitData.DamageType.Chop) return mods.m_chop;
            if (tipo == HitData.DamageType.Pickaxe) return mods.m_pickaxe;
            if (tipo == HitData.DamageType.Fire) return mods.m_fire;
            if (tipo == HitData.DamageType.Frost) return mods.m_frost;
            if (tipo == HitData.DamageType.Lightning) return mods.m_lightning;
            if (tipo == HitData.DamageType.Poison) return mods.m_poison;
            if (tipo == HitData.DamageType.Spirit) return mods.m_spirit;
            return HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// Write counterpart of LerMod. A type not listed is ignored.
        /// </summary>
        private static void EscreverMod(ref HitData.DamageModifiers mods, HitData.DamageType tipo, HitData.DamageModifier mod)
        {
            if (tipo == HitData.DamageType.Blunt) mods.m_blunt = mod;
            else if (tipo == HitData.DamageType.Slash) mods.m_slash = mod;
            else if (tipo == HitData.DamageType.Pierce) mods.m_pierce = mod;
            else if (tipo == HitData.DamageType.Chop) mods.m_chop = mod;
            else if (tipo == HitData.DamageType.Pickaxe) mods.m_pickaxe = mod;
            else if (tipo == HitData.DamageType.Fire) mods.m_fire = mod;
            else if (tipo == HitData.DamageType.Frost) mods.m_frost = mod;
            else if (tipo == HitData.DamageType.Lightning) mods.m_lightning = mod;
            else if (tipo == HitData.DamageType.Poison) mods.m_poison = mod;
            else if (tipo == HitData.DamageType.Spirit) mods.m_spirit = mod;
        }

        // -------------------------------------------------------------
        // Melhoria: copia os dados da peça que vai mudar pra que a nova
        // saia com o atributo que ela já tinha.
        // -------------------------------------------------------------
        public static FieldInfo CampoMelhoria;
        /// <summary>
        /// Copy of the upgraded item's custom data, plus its shared name and drop prefab name, used
        /// to recognise the new item. Held only during one crafting call.
        /// </summary>
        public static Dictionary<string, string> DadosMelhoria;
        public static string NomeMelhoria;
        public static string PrefabMelhoria;
        /// <summary>
        /// Depth counter of active DoCrafting calls. The remove and add patches act only while it
        /// is above zero.
        /// </summary>
        public static int DentroMelhoria;

        /// <summary>
        /// Saves the item's data only if it carries a merge record, and only once per crafting
        /// call, so a later removal cannot overwrite the first capture.
        /// </summary>
        private static void GuardarPeca(ItemDrop.ItemData item)
        {
            if (DadosMelhoria != null) return;
            if (item == null || item.m_customData == null) return;
            string guardado;
            if (!item.m_customData.TryGetValue(Chave, out guardado) || guardado == null || guardado == "") return;
            // Copies the whole dictionary, not just the merge key, so other custom data travels to
            // the upgraded item too.
            DadosMelhoria = new Dictionary<string, string>(item.m_customData);
            if (item.m_shared != null) NomeMelhoria = item.m_shared.m_name;
            if (item.m_dropPrefab != null) PrefabMelhoria = item.m_dropPrefab.name;
        }

        /// <summary>
        /// Pastes the saved data onto a newly added item, but only if it matches by shared name or
        /// by drop prefab name. Unrelated items added during crafting are left alone.
        /// </summary>
        private static void ColarPeca(ItemDrop.ItemData item)
        {
            if (DadosMelhoria == null || item == null) return;
            bool casa = false;
            if (NomeMelhoria != null && item.m_shared != null && item.m_shared.m_name == NomeMelhoria) casa = true;
            if (!casa && PrefabMelhoria != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabMelhoria) casa = true;
            if (!casa) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> par in DadosMelhoria)
            {
                string atual;
                // Keys the new item already holds with a non-empty value are kept. Only missing or
                // empty ones are filled.
                if (item.m_customData.TryGetValue(par.Key, out atual) && atual != null && atual != "") continue;
                item.m_customData[par.Key] = par.Value;
            }
        }

        // Esquece a peça guardada.
        private static void LimparPeca()
        {
            // Clears the captured data at the start and end of every crafting call, so one upgrade
            // never leaks into the next.
            DadosMelhoria = null;
            NomeMelhoria = null;
            PrefabMelhoria = null;
        }

        // -------------------------------------------------------------
        // Dano, defesa e defesa física: o que está gravado vale se for maior.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
        private static class AoDano
        {
            /// <summary>
            /// Runs after the game computes an item's damage and raises each element to the
            /// recorded value, while the feature is on.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // Every item-level patch checks Ligado, so turning it off returns the plain game
                // values without touching the stored records.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus bonus = LerGravado(__instance);
                AplicarDano(ref __result, bonus);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", typeof(int))]
        private static class AoBloqueio
        {
            /// <summary>
            /// Same rule for base block power: the recorded value wins only if it is larger.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus bonus = LerGravado(__instance);
                if (bonus.bloqueio > __result) __result = bonus.bloqueio;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", typeof(int))]
        private static class AoDefesa
        {
            /// <summary>
            /// Same rule for deflection force.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus bonus = LerGravado(__instance);
                if (bonus.defesa > __result) __result = bonus.defesa;
            }
        }

        // -------------------------------------------------------------
        // Aparo: durante o bloqueio, cada mão recebe por um instante o
        // aparar, a adrenalina, o efeito do aparo perfeito e as resistências
        // gravados nela; no fim tudo volta ao que era.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class AoAparar
        {
            /// <summary>
            /// Harmony fills the triple-underscore parameters from the Humanoid's private hand-item
            /// fields, so the preparation sees both hands.
            /// </summary>
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem, ItemDrop.ItemData ___m_rightItem)
            {
                TrocaParada.Entrar(__instance, ___m_leftItem, ___m_rightItem);
            }
            /// <summary>
            /// Restores everything after the block resolves, so the raised values last only for
            /// this one call.
            /// </summary>
            private static void Postfix()
            {
                TrocaParada.Sair();
            }
        }

        /// <summary>
        /// Temporarily writes recorded parry, adrenaline, perfect-block effect and resistances into
        /// each hand item's shared data during a block, then puts back the earlier values. All
        /// state is static, per hand slot A (left) and B (right).
        /// </summary>
        private static class TrocaParada
        {
            /// <summary>
            /// Nesting depth. Only the outermost Entrar prepares and only the matching outermost
            /// Sair restores, so a nested block cannot save already-modified values as the
            /// originals.
            /// </summary>
            private static int profundidade;
            private static ItemDrop.ItemData itemA;
            private static ItemDrop.ItemData itemB;
            private static float paradaA;
            private static float paradaB;
            private static float adrenalinaA;
            private static float adrenalinaB;
            private static StatusEffect efeitoA;
            private static StatusEffect efeitoB;
            private static bool mexeuA;
            private static bool mexeuB;
            private static int extrasA;
            private static int extrasB;

            /// <summary>
            /// Must be paired with Sair. The Prefix and Postfix of AoAparar guarantee that pairing
            /// for every BlockAttack call.
            /// </summary>
            public static void Entrar(Humanoid quem, ItemDrop.ItemData esquerda, ItemDrop.ItemData direita)
            {
                if (profundidade == 0) Preparar(quem, esquerda, direita);
                profundidade++;
            }

            public static void Sair()
            {
                // Decrement first. An inner exit leaves the changes in place for the outer call.
                profundidade--;
                if (profundidade > 0) return;
                // Resets to zero to guard against a count that went below zero.
                profundidade = 0;
                // Each hand is restored independently. Null items and untouched hands are skipped
                // inside Restaurar.
                Restaurar(itemA, paradaA, adrenalinaA, efeitoA, mexeuA, extrasA);
                Restaurar(itemB, paradaB, adrenalinaB, efeitoB, mexeuB, extrasB);
                itemA = null;
                itemB = null;
                mexeuA = false;
                mexeuB = false;
                extrasA = 0;
                extrasB = 0;
            }

            /// <summary>
            /// Resistance entries are removed before the scalar values are reset, and removal runs
            /// whether or not mexeu is set.
            /// </summary>
            private static void Restaurar(ItemDrop.ItemData item, float parada, float adrenalina, StatusEffect efeito, bool mexeu, int extras)
            {
                // Resistência injetada é tirada toda, antes do aparo voltar
                // pro que era.
                if (item != null && item.m_shared != null && item.m_shared.m_damageModifiers != null)
                {
                    // Removes exactly the number of entries that InjetarRes appended, taking them
                    // from the end of the list where they were added.
                    while (extras > 0 && item.m_shared.m_damageModifiers.Count > 0)
                    {
                        item.m_shared.m_damageModifiers.RemoveAt(item.m_shared.m_damageModifiers.Count - 1);
                        extras--;
                    }
                }
                // Scalars are only written back when this hand was actually changed. Otherwise the
                // current values may already be the game's own.
                if (!mexeu || item == null || item.m_shared == null) return;
                item.m_shared.m_timedBlockBonus = parada;
                item.m_shared.m_perfectBlockAdrenaline = adrenalina;
                item.m_shared.m_perfectBlockStatusEffect = efeito;
            }

            /// <summary>
            /// Resets slot state first, so an early return leaves nothing for Sair to restore.
            /// </summary>
            private static void Preparar(Humanoid quem, ItemDrop.ItemData esquerda, ItemDrop.ItemData direita)
            {
                mexeuA = false;
                mexeuB = false;
                itemA = null;
                itemB = null;
                // Only the local player's blocks are changed. Other characters block with their
                // unmodified items.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || quem != Player.m_localPlayer) return;

                // Cada peça prepara o que ela traz: aparar, adrenalina,
                // o efeito no perfeito, e resistência que faltar.
                mexeuA = PrepararItem(esquerda, out itemA, out paradaA, out adrenalinaA, out efeitoA, out extrasA);
                mexeuB = PrepararItem(direita, out itemB, out paradaB, out adrenalinaB, out efeitoB, out extrasB);
            }

            // Aplica a preparação de uma peça e guarda os valores antigos
            // pra restaurar no Sair, com o número de resistências injetadas.
            private static bool PrepararItem(ItemDrop.ItemData item, out ItemDrop.ItemData guardado, out float parada, out float adrenalina, out StatusEffect efeito, out int extras)
            {
                // Out parameters are zeroed first, so an item that is skipped reports no change
                // and nothing to restore.
                guardado = null;
                parada = 0f;
                adrenalina = 0f;
                efeito = null;
                extras = 0;
                // An empty hand or an item without shared data is left untouched.
                if (item == null || item.m_shared == null) return false;
                Bonus bonus = LerGravado(item);
                float paradaAntes = item.m_shared.m_timedBlockBonus;
                float adrenalinaAntes = item.m_shared.m_perfectBlockAdrenaline;
                StatusEffect efeitoAntes = item.m_shared.m_perfectBlockStatusEffect;
                bool mexeu = false;
                // Values are only raised. A recorded parry of 2.0 over a native 1.5 is applied,
                // while a recorded 1.0 over a native 1.5 is not.
                if (bonus.aparar > paradaAntes) { item.m_shared.m_timedBlockBonus = bonus.aparar; mexeu = true; }
                if (bonus.adrenalina > adrenalinaAntes) { item.m_shared.m_perfectBlockAdrenaline = bonus.adrenalina; mexeu = true; }
                // A perfect-block effect is only supplied when the item has none. Only the first
                // recorded name is used.
                if (efeitoAntes == null && bonus.parada != null && bonus.parada != "")
                {
                    string nome = bonus.parada.Split(',')[0];
                    StatusEffect novo = AcharEfeito(nome);
                    if (novo != null) { item.m_shared.m_perfectBlockStatusEffect = novo; mexeu = true; }
                }
                // Any appended resistance also counts as a change, so Sair will remove it.
                extras = InjetarRes(item, bonus.resistencias);
                if (extras > 0) mexeu = true;
                // When nothing changed, guardado stays null and Restaurar does nothing for this
                // hand.
                if (!mexeu) return false;
                guardado = item;
                parada = paradaAntes;
                adrenalina = adrenalinaAntes;
                efeito = efeitoAntes;
                return true;
            }

            /// <summary>
            /// Appends recorded resistances to the item's modifier list and returns how many were
            /// appended. Restaurar relies on that count.
            /// </summary>
            private static int InjetarRes(ItemDrop.ItemData item, string res)
            {
                if (item == null || item.m_shared == null || res == null || res == "") return 0;
                // Creates the list when absent, so entries can be added to items that had no
                // modifiers.
                if (item.m_shared.m_damageModifiers == null) item.m_shared.m_damageModifiers = new List<HitData.DamageModPair>();
                int extras = 0;
                string[] partes = res.Split(',');
                for (int i = 0; i < partes.Length; i++)
                {
                    string[] par = partes[i].Split('=');
                    if (par.Length != 2) continue;
                    try
                    {
                        HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), par[0]);
                        HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                        // Pairs weaker than SlightlyResistant are skipped, matching the filter in
                        // PorRes.
                        if (Forca(mod) < 3) continue;
                        // Skips a type whose list entry is already as strong or stronger. With
                        // Fire=Resistant present, "Fire=Immune,Pierce=SlightlyResistant" adds both
                        // entries, and extras becomes 2.
                        if (Forca(mod) <= Forca(ModNaLista(item, tipo))) continue;
                        HitData.DamageModPair novoPar = new HitData.DamageModPair();
                        novoPar.m_type = tipo;
                        novoPar.m_modifier = mod;
                        item.m_shared.m_damageModifiers.Add(novoPar);
                        extras++;
                    }
                    catch { }
                }
                return extras;
            }

            /// <summary>
            /// Strongest modifier listed for the type, starting from Normal, so a type with no
            /// entry compares as Normal (1).
            /// </summary>
            private static HitData.DamageModifier ModNaLista(ItemDrop.ItemData item, HitData.DamageType tipo)
            {
                List<HitData.DamageModPair> lista = item.m_shared.m_damageModifiers;
                HitData.DamageModifier maior = HitData.DamageModifier.Normal;
                for (int i = 0; i < lista.Count; i++)
                {
                    if (lista[i].m_type != tipo) continue;
                    if (Forca(lista[i].m_modifier) > Forca(maior)) maior = lista[i].m_modifier;
                }
                return maior;
            }
        }

        // -------------------------------------------------------------
        // O que aparece no tooltip da peça.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip")]
        private static class MostraAparo
        {
            /// <summary>
            /// State of one tooltip call: which item was changed and its original parry and
            /// adrenaline values.
            /// </summary>
            private static ItemDrop.ItemData item;
            private static bool mexeuAparo;
            private static bool mexeuAdrenalina;
            private static float aparoAntes;
            private static float adrenalinaAntes;
            /// <summary>
            /// Raises parry and adrenaline to the recorded values before the game writes the block
            /// tooltip, so the tooltip shows the inherited numbers.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData __instance)
            {
                item = null;
                mexeuAparo = false;
                mexeuAdrenalina = false;
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || __instance == null || __instance.m_shared == null) return;
                Bonus bonus = LerGravado(__instance);
                // Only raised when the recorded value is larger, and the original is saved first
                // so the Postfix can put it back.
                if (bonus.aparar > __instance.m_shared.m_timedBlockBonus)
                {
                    aparoAntes = __instance.m_shared.m_timedBlockBonus;
                    __instance.m_shared.m_timedBlockBonus = bonus.aparar;
                    mexeuAparo = true;
                    item = __instance;
                }
                if (bonus.adrenalina > __instance.m_shared.m_perfectBlockAdrenaline)
                {
                    adrenalinaAntes = __instance.m_shared.m_perfectBlockAdrenaline;
                    __instance.m_shared.m_perfectBlockAdrenaline = bonus.adrenalina;
                    mexeuAdrenalina = true;
                    item = __instance;
                }
            }
            /// <summary>
            /// Restores the saved values and clears the flags, so the shared data is changed only
            /// while AddBlockTooltip runs.
            /// </summary>
            private static void Postfix()
            {
                if (item != null && item.m_shared != null)
                {
                    if (mexeuAparo) item.m_shared.m_timedBlockBonus = aparoAntes;
                    if (mexeuAdrenalina) item.m_shared.m_perfectBlockAdrenaline = adrenalinaAntes;
                }
                item = null;
                mexeuAparo = false;
                mexeuAdrenalina = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(int))]
        private static class AoDica
        {
            /// <summary>
            /// Appends one line summarising the recorded bonus to every tooltip of a merged item.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus bonus = LerGravado(__instance);
                // Items without a meaningful record get no extra line.
                if (!bonus.Tem()) return;
                __result += "\nFundido: " + bonus.Texto();
            }
        }

        [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
        private static class AoResistencia
        {
            /// <summary>
            /// Adds recorded resistances of worn non-shield items to the local player's damage
            /// modifiers each time the game asks for them.
            /// </summary>
            private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                // Other characters and non-local players keep their unmodified modifiers.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || __instance != Player.m_localPlayer) return;
                // Escudo fica de fora: a resistência dele só vale no aparo.
                List<ItemDrop.ItemData> vestido = Player.m_localPlayer.GetInventory().GetEquippedItems();
                for (int i = 0; i < vestido.Count; i++)
                {
                    // Shield resistances are skipped here. TrocaParada injects them during
                    // BlockAttack instead.
                    if (Familia(vestido[i]) == 2) continue;
                    Bonus b = LerGravado(vestido[i]);
                    AplicarRes(ref __result, b.resistencias);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        private static class AoEquipar
        {
            /// <summary>
            /// Re-syncs the recorded equip effects whenever the game refreshes equipment effects
            /// for the local player.
            /// </summary>
            private static void Postfix(Humanoid __instance)
            {
                // Like Update, nothing is added while the feature is off.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || __instance != Player.m_localPlayer) return;
                ManterEfeitos(Player.m_localPlayer);
            }
        }

        // -------------------------------------------------------------
        // Efeito de ataque gravado: a arma recebe ele só durante o golpe,
        // e volta ao que era logo depois.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class GolpePerto
        {
            /// <summary>
            /// The attacker is read from Attack's private m_character. Melee and projectile attacks
            /// share the same temporary swap through TrocaEfeito.
            /// </summary>
            private static void Prefix(Humanoid ___m_character)
            {
                TrocaEfeito.Entrar(___m_character);
            }
            private static void Postfix()
            {
                TrocaEfeito.Sair();
            }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class GolpeLonge
        {
            private static void Prefix(Humanoid ___m_character)
            {
                TrocaEfeito.Entrar(___m_character);
            }
            private static void Postfix()
            {
                TrocaEfeito.Sair();
            }
        }

        // Guarda o que estava no item e devolve no Sair.
        private static class TrocaEfeito
        {
            /// <summary>
            /// Nesting depth and the single weapon plus its prior attack effect. Only the outermost
            /// Entrar and Sair act.
            /// </summary>
            private static int profundidade;
            private static ItemDrop.ItemData item;
            private static StatusEffect anterior;

            /// <summary>
            /// Must be paired with Sair, which the Prefix and Postfix of both attack patches
            /// guarantee.
            /// </summary>
            public static void Entrar(Humanoid quem)
            {
                if (profundidade == 0) Preparar(quem);
                profundidade++;
            }

            /// <summary>
            /// Restores the weapon's attack effect once the outermost attack call finishes, then
            /// forgets the weapon.
            /// </summary>
            public static void Sair()
            {
                profundidade--;
                if (profundidade > 0) return;
                profundidade = 0;
                // Writes back the saved effect, which was null at swap time, so the weapon returns
                // to having no attack effect.
                if (item != null && item.m_shared != null) item.m_shared.m_attackStatusEffect = anterior;
                item = null;
                anterior = null;
            }

            /// <summary>
            /// Clears saved state first, so Sair has nothing to restore when no swap happens.
            /// </summary>
            private static void Preparar(Humanoid quem)
            {
                item = null;
                anterior = null;
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || quem != Player.m_localPlayer) return;
                ItemDrop.ItemData arma = quem.GetCurrentWeapon();
                if (arma == null || arma.m_shared == null) return;
                // A weapon with its own attack effect is never changed, so the recorded one is
                // used only when the weapon has none.
                if (arma.m_shared.m_attackStatusEffect != null) return;
                Bonus bonus = LerGravado(arma);
                // Only the first recorded attack-effect name is used. With no record, AcharEfeito
                // gets null and returns null.
                StatusEffect efeito = AcharEfeito(bonus.ataque != null ? bonus.ataque.Split(',')[0] : null);
                if (efeito == null) return;
                item = arma;
                anterior = arma.m_shared.m_attackStatusEffect;
                arma.m_shared.m_attackStatusEffect = efeito;
            }
        }

        // Com a janela aberta, o mouse fica solto e o jogo não recebe comando.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class SoltaCursor
        {
            /// <summary>
            /// Runs after the camera's own cursor logic, so while the window is open the cursor is
            /// always freed and visible.
            /// </summary>
            private static void Postfix()
            {
                if (!Aberto) return;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class SemJogo
        {
            /// <summary>
            /// Reports that the player cannot take input while the window is open, so movement and
            /// actions stop.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (Aberto) __result = false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        private static class SemOlhar
        {
            /// <summary>
            /// Returning false skips the original method, so camera look receives a zero mouse
            /// delta.
            /// </summary>
            private static bool Prefix(ref Vector2 __result)
            {
                if (!Aberto) return true;
                __result = Vector2.zero;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseButton")]
        private static class SemClique
        {
            /// <summary>
            /// Mouse buttons read as not pressed for the game while the window is open. IMGUI
            /// clicks use Unity events and still reach the buttons.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Aberto) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseButtonUp")]
        private static class SemSolta
        {
            /// <summary>
            /// Button release is blocked as well, so a click that began in the window cannot finish
            /// an action in the game.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Aberto) return true;
                __result = false;
                return false;
            }
        }

        // Melhoria na bancada: guarda os dados da peça que vai ser melhorada,
        // pra colar na peça nova.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class GuardaMelhoria
        {
            /// <summary>
            /// Marks a crafting call in progress, clears any stale capture and saves the upgrade
            /// target's record before the game replaces it.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                DentroMelhoria++;
                LimparPeca();
                // Without the reflected field there is no upgrade target to read, but the depth
                // counter still lets the RemoveItem patch capture a record.
                if (CampoMelhoria == null) return;
                // The field may hold null or a non-item value, and the "as" cast then gives null,
                // which GuardarPeca ignores.
                GuardarPeca(CampoMelhoria.GetValue(__instance) as ItemDrop.ItemData);
            }
            /// <summary>
            /// Ends the crafting window. The capture is dropped here, so later unrelated AddItem
            /// calls paste nothing.
            /// </summary>
            private static void Postfix()
            {
                DentroMelhoria--;
                // Clamped so an unbalanced decrement cannot leave the counter negative and disable
                // the patches for later crafts.
                if (DentroMelhoria < 0) DentroMelhoria = 0;
                LimparPeca();
            }
        }

        // Durante a melhoria, a peça que sai da bolsa é guardada, e a que
        // entra recebe os dados dela.
        // -------------------------------------------------------------
        [HarmonyPatch(typeof(Inventory), "RemoveItem", typeof(ItemDrop.ItemData))]
        private static class GuardaAoTirar
        {
            /// <summary>
            /// During crafting, the first removed item that carries a record is captured. A capture
            /// already made in DoCrafting takes precedence.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData item)
            {
                if (DentroMelhoria <= 0) return;
                GuardarPeca(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
        private static class CopiaNaMelhoria
        {
            /// <summary>
            /// Pastes the captured data onto the newly created item when it matches by name or
            /// prefab. Outside crafting it does nothing.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __result)
            {
                if (DentroMelhoria <= 0) return;
                ColarPeca(__result);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool))]
        private static class CopiaNaMelhoriaCurta
        {
            /// <summary>
            /// Same paste for the shorter AddItem overload, so the copy happens whichever overload
            /// the crafting code calls.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __result)
            {
                if (DentroMelhoria <= 0) return;
                ColarPeca(__result);
            }
        }
    }
}
