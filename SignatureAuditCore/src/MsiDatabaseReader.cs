/*
 * Wraps one open MSI database handle and runs SQL views against it through MsiNative, either
 * collecting string columns or saving a binary column of each row to numbered files. Each view and
 * record handle is closed in a finally block, while the database handle lives until Dispose. Every
 * fetch status other than NoMoreItems goes to MsiNative.Ensure with the native API name.
 */
using SignatureAudit.Interop;
namespace SignatureAudit.Core;

public sealed class MsiDatabaseReader:IDisposable
{uint _database;
public MsiDatabaseReader(string path){MsiNative.Ensure(MsiNative.OpenDatabase(path,IntPtr.Zero,out _database),"MsiOpenDatabase");}
/// <summary>
/// MSI record fields are 1-based, so c runs from 1 to columns while the array index is c-1;
/// columns=3 gives a string[3] per row.
/// </summary>
public List<string[]> Query(string sql,int columns){uint view=0;try{MsiNative.Ensure(MsiNative.OpenView(_database,sql,out view),"MsiDatabaseOpenView");MsiNative.Ensure(MsiNative.ExecuteView(view,0),"MsiViewExecute");var rows=new List<string[]>();while(true){var r=MsiNative.Fetch(view,out var h);if(r==MsiNative.NoMoreItems)break;MsiNative.Ensure(r,"MsiViewFetch");try{var values=new string[columns];for(uint c=1;c<=columns;c++)values[c-1]=MsiNative.ReadString(h,c);rows.Add(values);}finally{MsiNative.CloseHandle(h);}}return rows;}finally{if(view!=0)MsiNative.CloseHandle(view);}}
/// <summary>
/// Expects column 1 to hold the stream name and column 2 the data. Files are named
/// stream_00001.bin, stream_00002.bin and so on, so the stored name never becomes part of a path.
/// Cancellation is checked before each fetch.
/// </summary>
public void ExportStreams(string sql,Action<string,string> onSaved,string target,CancellationToken ct){ArgumentNullException.ThrowIfNull(onSaved);Directory.CreateDirectory(target);uint view=0;try{MsiNative.Ensure(MsiNative.OpenView(_database,sql,out view),"MsiDatabaseOpenView");MsiNative.Ensure(MsiNative.ExecuteView(view,0),"MsiViewExecute");int n=0;while(true){ct.ThrowIfCancellationRequested();var r=MsiNative.Fetch(view,out var h);if(r==MsiNative.NoMoreItems)return;MsiNative.Ensure(r,"MsiViewFetch");try{string name=MsiNative.ReadString(h,1),p=Path.Combine(target,$"stream_{++n:D5}.bin");MsiNative.SaveStream(h,2,p,ct);onSaved(name,p);}finally{MsiNative.CloseHandle(h);}}}finally{if(view!=0)MsiNative.CloseHandle(view);}}
/// <summary>
/// Zeroing the handle makes a second Dispose do nothing.
/// </summary>
public void Dispose(){if(_database!=0){MsiNative.CloseHandle(_database);_database=0;}}
}
