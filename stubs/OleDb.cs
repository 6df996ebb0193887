// Stand-in for Microsoft's Jet OLE DB provider (System.Data.OleDb), which is Windows-only: Mono's
// classes throw NotImplementedException. src/YellCrawler.csproj compiles it in only where the OS
// isn't Windows, so Windows keeps the real provider. Only the members that the program calls.
// It runs the program's INSERT INTO table (columns) VALUES (...) for real: with "Excel 8.0" in the
// Extended Properties, into the sheet named like the table of an Excel 97 workbook (through NPOI),
// each value under the header cell of its column, written back on Close; otherwise (Access) into
// a plain table file, the database's one table: its first line the column names, tab-separated,
// then a line a row.
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		string			file;
		bool			excel;
		HSSFWorkbook	workbook;
		ConnectionState	state = ConnectionState.Closed;

		public OleDbConnection(string connectionString)
		{
			file = Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value;
			excel = -1 != connectionString.IndexOf("Excel 8.0");
		}

		public ConnectionState State
		{
			get{ return state; }
		}

		public void Open()
		{
			if(!File.Exists(file))
			{
				throw new InvalidOperationException("Could not find file '" + file + "'.");
			}
			if(excel)
			{
				using(FileStream stream = File.OpenRead(file))
				{
					workbook = new HSSFWorkbook(stream);
				}
			}
			state = ConnectionState.Open;
		}

		public void Close()
		{
			if(excel && ConnectionState.Open == state)
			{
				using(FileStream stream = File.Create(file))
				{
					workbook.Write(stream);
				}
			}
			state = ConnectionState.Closed;
		}

		internal void Insert(string table, string[] columns, ArrayList values)
		{
			if(ConnectionState.Open != state)
			{
				throw new InvalidOperationException("The connection is not open.");
			}
			ArrayList header = new ArrayList();
			ISheet sheet = null;
			if(excel)
			{
				sheet = workbook.GetSheet(table);
				if(null != sheet && null != sheet.GetRow(0))
				{
					foreach(ICell cell in sheet.GetRow(0))
					{
						header.Add(cell.StringCellValue);
					}
				}
			}
			else
			{
				header.AddRange(File.ReadAllLines(file)[0].Split('\t'));
			}
			if(0 == header.Count)
			{
				throw new InvalidOperationException("The engine could not find the object '" + table + "'.");
			}

			string[] row = new string[header.Count];
			for(int i = 0; i < columns.Length; i++)
			{
				int at = header.IndexOf(columns[i]);
				if(-1 == at)
				{
					throw new InvalidOperationException("The INSERT INTO statement contains the unknown field name '" + columns[i] + "'.");
				}
				row[at] = Convert.ToString(values[i]);
			}

			if(excel)
			{
				IRow added = sheet.CreateRow(sheet.LastRowNum + 1);
				for(int i = 0; i < row.Length; i++)
				{
					added.CreateCell(i).SetCellValue(row[i]);
				}
			}
			else
			{
				File.AppendAllText(file, string.Join("\t", row) + "\n");
			}
		}
	}

	public class OleDbCommand
	{
		public OleDbConnection			Connection;
		public string					CommandText;
		public OleDbParameterCollection	Parameters = new OleDbParameterCollection();

		public int ExecuteNonQuery()
		{
			Match insert = Regex.Match(CommandText, @"^\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if(!insert.Success)
			{
				throw new InvalidOperationException("Syntax error in '" + CommandText + "'.");
			}
			string[] columns = insert.Groups[2].Value.Split(',');
			for(int i = 0; i < columns.Length; i++)
			{
				columns[i] = columns[i].Trim();
			}
			// Each ? takes the next parameter's value; a quoted literal stands as written.
			ArrayList values = new ArrayList();
			int parameter = 0;
			foreach(Match value in Regex.Matches(insert.Groups[3].Value, @"\?|'((?:[^']|'')*)'"))
			{
				values.Add("?" == value.Value ? Parameters.values[parameter++] : value.Groups[1].Value.Replace("''", "'"));
			}
			if(values.Count != columns.Length)
			{
				throw new InvalidOperationException("Number of query values and destination fields are not the same.");
			}
			Connection.Insert(insert.Groups[1].Value, columns, values);
			return 1;
		}
	}

	public class OleDbParameterCollection
	{
		internal ArrayList values = new ArrayList();

		public void Clear()
		{
			values.Clear();
		}

		public void AddWithValue(string name, object value)
		{
			values.Add(value);
		}
	}
}
