/*
 * Holds per-language records for gages and a non-generic collection of them whose enumerators fail
 * fast once the collection changes. Add and Clear set a shared dirty flag. While it is set,
 * MoveNext and Current throw InvalidOperationException, and GetEnumerator or Reset clears it.
 */
using System;
using System.Collections;

namespace Hardware
{
	//CThkLanguageInfo class represents the language capability supported by each gage
	//it also contains relevant information about a specific language. 
	//CThkLanguageInfo objects should be added to the collection class for lateral processing
	public class CThkLanguageInfo
	{

		private string strName, strGageSeries, strCharFontId, strSpecialCharTblVersion, strWriteAccess;

		public CThkLanguageInfo(string name, string series, string fontid, string tblver, string flag )
		{
			strName = name; 
			strGageSeries = series; 
			strCharFontId = fontid; 
			strSpecialCharTblVersion = tblver; 
			strWriteAccess = flag;
		}

		public string Name{get{ return strName;} }
		public string GageSeries{get{ return strGageSeries;} }
		public string CharacterFontId{ get{ return strCharFontId;} }
		public string SpecialCharTbaleVersion{get{ return strSpecialCharTblVersion;} }
		public string WriteAccess{get{ return strWriteAccess;} }
	}

	public class CThkLangInfoCollection:IEnumerable
	{
		protected ArrayList LangInfo;
		/// <summary>
		/// Shared by the collection and all of its enumerators; because GetEnumerator clears it,
		/// starting a new enumeration also makes any older enumerator usable again.
		/// </summary>
		protected bool dirty;

		public CThkLangInfoCollection()
		{
			LangInfo = new ArrayList();
			dirty = false;
		}

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			dirty = false;
			return new CThkLangEnumerator(this);
		}

		public class CThkLangEnumerator:IEnumerator
		{
			protected int position;
			protected CThkLangInfoCollection collection;

			public CThkLangEnumerator(CThkLangInfoCollection collection)
			{
				this.collection = collection;
				position = -1;
			}

			#region IEnumerator Members

			public object Current
			{
				get
				{
					// Throws before the first MoveNext (position -1), after MoveNext has returned
					// false, and after any Add or Clear.
					if(0 > position || position >= collection.LangInfo.Count || collection.dirty == true)
						throw new InvalidOperationException();
					else
						return collection.LangInfo[position];
				}
			}

			public void Reset()
			{
				collection.dirty = false;
				position = -1;
			}

			public bool MoveNext()
			{
				if( collection.dirty == true)
					throw new InvalidOperationException(); 
				else
				{
					// Moving past the end keeps raising position; with two items, the third
					// MoveNext sets position to 2 and returns false.
					++position;
					return ( position < collection.LangInfo.Count);
				}
			}

			#endregion
		}

		#endregion

		#region Methods
		/// <summary>
		/// Accepts any object, not only CThkLanguageInfo, and returns the index given by
		/// ArrayList.Add.
		/// </summary>
		public int Add(object value)
		{ 
			dirty = true; 
			return LangInfo.Add(value); 
		}

		public void Clear()
		{ 
			dirty = true; 
			LangInfo.Clear(); 
		}
		#endregion

		#region Properties
		public int Count { get{return LangInfo.Count;} }
		#endregion
	}

}
