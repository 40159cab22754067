// Stand-in for UnityEngine.Material and UnityEngine.Shader: property bags, nothing rendered.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> _found = new Dictionary<string, Shader>();

		Shader()
		{
		}

		internal static Shader Placeholder(string name) => new Shader { name = name };

		/// <summary>Every shader name is known here: the same Shader for the same name.</summary>
		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (!_found.TryGetValue(name, out Shader s) || s == null) {
				s = Placeholder(name);
				_found[name] = s;
			}
			return s;
		}

		/// <summary>
		/// Fixed at 3000 for every shader in this stub, whereas Unity returns the queue each shader
		/// declares.
		/// </summary>
		public int renderQueue => 3000;

	}

	public class Material : Object
	{
		readonly Dictionary<string, object> _props = new Dictionary<string, object>();
		int _renderQueue = -1;

		public Material(Shader shader)
		{
			this.shader = shader;
			name = shader != null ? shader.name : "";
		}

		public Material(Material source)
		{
			if (source == null) return;
			shader = source.shader;
			name = source.name;
			_renderQueue = source._renderQueue;
			foreach (var kv in source._props) _props[kv.Key] = kv.Value;
		}

		internal static Material Placeholder(string name) => new Material(Shader.Find("Sprites/Default")) { name = name };

		public Shader shader { get; set; }

		/// <summary>-1 means "the shader's queue", as in Unity.</summary>
		public int renderQueue
		{
			get => _renderQueue >= 0 ? _renderQueue : (shader != null ? shader.renderQueue : 2000);
			set => _renderQueue = value;
		}

		public Color color
		{
			get => GetColor("_Color");
			set => SetColor("_Color", value);
		}

		public void SetColor(string name, Color value) => _props[name] = value;
		public Color GetColor(string name) => _props.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
	}
}
