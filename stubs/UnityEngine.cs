/*
 * Plain stand-in for the Unity engine, which no registry serves. It holds only what the plug-in
 * and the example host call: objects and components with their messages (Awake, Update, OnGUI),
 * the IMGUI calls and the keyboard. Nothing is rendered: GUILayout keeps the texts it is asked to
 * draw, in order, and a Button answers true when the host has queued a click on it.
 */
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class ScriptableObject : Object
    {
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject;
    }

    public class GameObject : Object
    {
        private List<MonoBehaviour> componentes = new List<MonoBehaviour>();

        public GameObject(string nome)
        {
            name = nome;
        }

        /// <summary>
        /// Creates the component on this object and runs its Awake.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T componente = new T();
            componente.gameObject = this;
            componentes.Add(componente);
            Chamar(componente, "Awake");
            return componente;
        }

        public T GetComponent<T>() where T : MonoBehaviour
        {
            for (int i = 0; i < componentes.Count; i++)
            {
                if (componentes[i] is T) return (T)componentes[i];
            }
            return null;
        }

        /// <summary>
        /// Runs the named method, public or private, on every component that has it.
        /// </summary>
        public void SendMessage(string metodo)
        {
            for (int i = 0; i < componentes.Count; i++) Chamar(componentes[i], metodo);
        }

        private static void Chamar(MonoBehaviour componente, string metodo)
        {
            MethodInfo m = componente.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(componente, null);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public static Vector2 zero = new Vector2(0f, 0f);

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public static Color white = new Color(1f, 1f, 1f, 1f);

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float largura, float altura)
        {
            this.x = x;
            this.y = y;
            width = largura;
            height = altura;
        }
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int esquerda, int direita, int cima, int baixo)
        {
            left = esquerda;
            right = direita;
            top = cima;
            bottom = baixo;
        }
    }

    /// <summary>
    /// Nothing is drawn, so the pixels are not kept.
    /// </summary>
    public class Texture2D : Object
    {
        public Texture2D(int largura, int altura)
        {
        }

        public void SetPixel(int x, int y, Color cor)
        {
        }

        public void Apply()
        {
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string texto)
        {
            text = texto;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize = 12;
        public bool wordWrap;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle outro)
        {
            fontSize = outro.fontSize;
            wordWrap = outro.wordWrap;
            richText = outro.richText;
            normal.textColor = outro.normal.textColor;
            padding = new RectOffset(outro.padding.left, outro.padding.right, outro.padding.top, outro.padding.bottom);
        }

        /// <summary>
        /// Height of the text wrapped at the width, taking a letter as half the font size wide.
        /// </summary>
        public float CalcHeight(GUIContent conteudo, float largura)
        {
            int porLinha = (int)(largura / (fontSize * 0.5f));
            if (porLinha < 1) porLinha = 1;
            int linhas = 1;
            if (wordWrap) linhas = (conteudo.text.Length + porLinha - 1) / porLinha;
            if (linhas < 1) linhas = 1;
            return linhas * (fontSize + 4) + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        public static void DrawTexture(Rect onde, Texture2D textura)
        {
        }
    }

    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        /// <summary>
        /// What was drawn, in order: labels as they are, buttons between brackets. The host reads
        /// and clears it.
        /// </summary>
        public static List<string> Desenhado = new List<string>();
        /// <summary>
        /// The start of the text of the button that the host clicks; the first button that
        /// matches takes the click.
        /// </summary>
        public static string Clique;

        public static void Label(string texto, GUIStyle estilo, params GUILayoutOption[] opcoes)
        {
            Desenhado.Add(texto);
        }

        public static bool Button(string texto, params GUILayoutOption[] opcoes)
        {
            Desenhado.Add("[" + texto + "]");
            if (Clique == null || !texto.StartsWith(Clique)) return false;
            Clique = null;
            return true;
        }

        public static GUILayoutOption Width(float largura)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float altura)
        {
            return new GUILayoutOption();
        }

        public static void BeginArea(Rect onde)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 rolagem, params GUILayoutOption[] opcoes)
        {
            return rolagem;
        }

        public static void EndScrollView()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] opcoes)
        {
        }

        public static void EndHorizontal()
        {
        }
    }

    /// <summary>
    /// The names a player may put in a key setting.
    /// </summary>
    public enum KeyCode
    {
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Escape
    }

    public static class Input
    {
        /// <summary>
        /// Keys that went down this frame. The host fills it before a frame and clears it after.
        /// </summary>
        public static List<KeyCode> Apertadas = new List<KeyCode>();

        public static bool GetKeyDown(KeyCode tecla)
        {
            return Apertadas.Contains(tecla);
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }
}
