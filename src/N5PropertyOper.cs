/*
 * Loads a properties-style text file into a Hashtable and remembers the order in which keys were
 * first added, so Keys lists them in file order rather than hash order. Comment and blank lines
 * are kept too, under keys built from '#' characters.
 */
using System;
using System.Collections;
using System.IO;

namespace n5coredll
{
	/// <summary>
	/// 读取util.properties属性设置。
	/// </summary>
	internal class N5PropertyOper:Hashtable
	{
		private String fileName = "";
		private ArrayList list = new ArrayList();

		public ArrayList List{
			get{
				return list;
			}
			set{
				list = value;
			}
		}

		public N5PropertyOper(String fileName)
		{
			this.fileName = fileName;
			Load(fileName);
		}

		/// <summary>
		/// base.Add throws on a duplicate before the list is touched, so the list and the table
		/// hold the same keys.
		/// </summary>
		public override void Add(object key, object value){
			base.Add(key,value);
			list.Add(key);
		}

		public override System.Collections.ICollection Keys{
			get{
				return list;
			}
		}

		private void Load(String filePath){
			int limit;
			int keyLen;
			int valueStart;
			char c;
			String line = String.Empty;
			bool hasSep;

			StreamReader reader = new StreamReader(filePath);
			bool precedingbackslash;

			try {
				while (reader.Peek()>=0) {
					line = reader.ReadLine();

					limit = line.Length;
					keyLen = 0;
					valueStart = limit;
					hasSep = false;

					precedingbackslash = false;
					// A comment line skips the key scan, so the whole line becomes the key and its
					// value is empty.
					if(line.StartsWith("#"))keyLen = line.Length;
					while (keyLen < limit) {
						c = line[keyLen];
						//need check if escaped.
						if ((c == '=' ||  c == ':') && !precedingbackslash) {
							valueStart = keyLen + 1;
							hasSep = true;
							break;
						} else if ((c == ' ' || c == '\t' ||  c == '\f') && !precedingbackslash) {
							valueStart = keyLen + 1;
							break;
						}
						if (c == '\\') {
							precedingbackslash = !precedingbackslash;
						} else {
							precedingbackslash = false;
						}
						keyLen++;
					}
					while (valueStart < limit) {
						c = line[valueStart];
                        if (c != ' ' && c != '\t' &&  c != '\f') {
							if (!hasSep && (c == '=' ||  c == ':')) {
								hasSep = true;
							} else {
								break;
							}
						}
						valueStart++;
					}

					String key = line.Substring(0, keyLen);
					String value = line.Substring(valueStart, (limit - valueStart));
					if(key=="")key+="#";
					// Blank and keyless lines become #, and repeats of it or of a comment gain
					// more '#' characters (#, ##, ...) so each such line keeps its own entry.
					while(key.StartsWith("#") && Contains(key)){
						key+="#";
					}
					// A repeated key that does not start with '#' keeps its first place in the
					// list and takes the later value.
					if(Contains(key))this[key]=value;
					else Add(key,value);
				}
			}
			finally {
				reader.Dispose();
			} 
		}
	}
}
