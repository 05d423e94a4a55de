/*
 * Defines the settings-section base, with a field-copying Apply and a shallow Clone. Also defines
 * list-holding sections that enumerate and forward to a collection that never becomes null. The
 * one-argument ConfigCollectionBase picks a nested List subclass that is serialized under a root
 * element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;

namespace Ralvovel
{
	public interface IReloadable
	{
		void Reload();
	}

	public interface IRefreshable
	{
		void Refresh();
	}


	/// <summary>A settings section.</summary>
	[Serializable]
	public abstract class ConfigBase : ICloneable
	{
		[Browsable(false)]
		public abstract string Name { get; }

		public abstract void Load();

		public abstract void Save();

		/// <summary>Applies the settings to the open windows.</summary>
		public virtual void Apply()
		{ }

		/// <summary>Copies every instance field of src; null does nothing.</summary>
		public void Apply(ConfigBase src)
		{
			if(src == null)

				return;
			// Walks from the runtime type up to, but not including, ConfigBase, copying the fields
			// each level declares, auto-property backing fields included. src must have these
			// fields or GetValue throws. References are shared, not copied.
			for(Type t = GetType(); t != typeof(ConfigBase); t = t.BaseType)
			{
				foreach(FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{ field.SetValue(this, field.GetValue(src)); }
			}
		}

		public object Clone()
		{ return MakeCloneObject(); }

		/// <summary>
		/// MemberwiseClone copies fields shallowly, and overrides can deepen the copy.
		/// </summary>
		protected virtual object MakeCloneObject()
		{ return MemberwiseClone(); }
	}


	/// <summary>Base of the items of the collection sections.</summary>
	[Serializable]
	public abstract class ConfigItemBase
	{ }


	/// <summary>A section holding a list; Collection is never null.</summary>
	public abstract class ConfigCollectionBase<T, TCollection> : ConfigBase, IEnumerable<T>
		where TCollection : List<T>, new()
	{
		private TCollection collection = new TCollection();


		public TCollection Collection
		{
			get { return collection; }
			// Null becomes a new empty list.
			set { collection = value ?? new TCollection(); }
		}

		public int Count
		{
			get { return collection.Count; }
		}

		public void Add(T item)
		{ collection.Add(item); }

		public void Clear()
		{ collection.Clear(); }

		public IEnumerator<T> GetEnumerator()
		{ return collection.GetEnumerator(); }

		IEnumerator IEnumerable.GetEnumerator()
		{ return GetEnumerator(); }
	}


	public abstract class ConfigCollectionBase<T> : ConfigCollectionBase<T, ConfigCollectionBase<T>.ConfigItemCollection>
	{
		[Serializable, XmlRoot("root")]
		public class ConfigItemCollection : List<T>
		{ }
	}
}
