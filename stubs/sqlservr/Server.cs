// Stand-in for the database engine's service (sqlservr.exe -s<instance>): answers instance lookups
// on UDP 127.0.0.1:1434 for its instance and speaks just enough TDS on a free TCP port to log in as sa
// and run sp_attach_db, which records the database as attached in the instance's data root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class Server
{
	static string instance, root, password;
	static bool sqlLogins;

	static void Main(string[] args)
	{
		instance = args.First(arg => arg.StartsWith("-s")).Substring(2);
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + instance + "\\Setup"))
		{
			root = (string)key.GetValue("SQLDataRoot");
			password = (string)key.GetValue("SAPassword");
			sqlLogins = (int)key.GetValue("SQLLogins") == 1;
		}
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		new Thread(() => Browse(port)) { IsBackground = true }.Start();
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
		}
	}

	static void Browse(int port)
	{
		UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
		byte[] reply = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance + ";IsClustered;No;Version;8.00.194;tcp;" + port + ";;");
		reply = new byte[] { 5, (byte)reply.Length, (byte)(reply.Length >> 8) }.Concat(reply).ToArray();
		while (true)
		{
			IPEndPoint from = null;
			byte[] request = udp.Receive(ref from);
			// Only instance requests of type 4 get a reply here; the real SQL Server Browser also
			// answers broadcast and unicast enumeration requests, and it listens beyond the
			// loopback address.
			if (request.Length > 1 && request[0] == 4 && Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0').Equals(instance, StringComparison.OrdinalIgnoreCase))
				udp.Send(reply, reply.Length, from);
		}
	}

	static void Serve(Stream stream)
	{
		using (stream)
			while (true)
			{
				MemoryStream message = new MemoryStream();
				byte[] header = new byte[8];
				do
				{
					if (!Read(stream, header))
						return;
					byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
					Read(stream, body);
					message.Write(body, 0, body.Length);
				} while ((header[1] & 1) == 0);
				byte[] reply = header[0] == 0x12 ? new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 8, 0, 0, 0xC2, 0, 0, 2, 0, 0 }
					: header[0] == 0x10 ? Login(message.ToArray())
					: header[0] == 3 ? Attach(new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode))
					: null;
				// Packet types other than prelogin, login and RPC, including SQL batches, get no
				// reply here, whereas a real server answers every request.
				if (reply == null)
					continue;
				byte[] packet = new byte[] { 4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 }.Concat(reply).ToArray();
				stream.Write(packet, 0, packet.Length);
			}
	}

	static bool Read(Stream stream, byte[] buffer)
	{
		for (int done = 0, read; done < buffer.Length; done += read)
			if ((read = stream.Read(buffer, done, buffer.Length - done)) == 0)
				return false;
		return true;
	}

	static byte[] Login(byte[] body)
	{
		string user = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 40), 2 * BitConverter.ToUInt16(body, 42));
		byte[] secret = body.Skip(BitConverter.ToUInt16(body, 44)).Take(2 * BitConverter.ToUInt16(body, 46))
			.Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
		// Only sa with SQL logins enabled can log in here; a real server also accepts other SQL
		// logins and Windows authentication.
		if (!sqlLogins || !user.Equals("sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(secret) != password)
			return Tokens(w => Error(w, 18456, 14, "Login failed for user '" + user + "'."), w => Done(w, 0xFD, 2));
		return Tokens(
			w => Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "master"); BVarChar(t, "master"); }),
			w => Token(w, 0xE3, t => t.Write(new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 })),
			w => Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "8000"); BVarChar(t, "4096"); }),
			w => Token(w, 0xAD, t => { t.Write(new byte[] { 1, 0x74, 0, 0, 4 }); BVarChar(t, "sqlservr"); t.Write(new byte[] { 8, 0, 0, 194 }); }),
			w => Done(w, 0xFD, 0));
	}

	static byte[] Attach(BinaryReader reader)
	{
		reader.ReadBytes(reader.ReadInt32() - 4);
		reader.ReadChars(reader.ReadUInt16());
		reader.ReadUInt16();
		Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		while (reader.BaseStream.Position < reader.BaseStream.Length)
		{
			string name = new string(reader.ReadChars(reader.ReadByte()));
			reader.ReadBytes(9);
			parameters[name] = new string(reader.ReadChars(reader.ReadUInt16() / 2));
		}
		string database = parameters["@dbname"];
		string attached = Path.Combine(root, "attached");
		string missing = parameters.Where(p => p.Key.StartsWith("@filename", StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault(file => Find(file) == null);
		if (File.Exists(attached) && File.ReadAllLines(attached).Contains(database, StringComparer.OrdinalIgnoreCase))
			return Tokens(w => Error(w, 1801, 16, "Database '" + database + "' already exists."), w => Done(w, 0xFE, 2));
		if (missing != null)
			return Tokens(w => Error(w, 5120, 16, "Unable to open the physical file \"" + missing + "\"."), w => Done(w, 0xFE, 2));
		// Unlike the real sp_attach_db, which opens and checks the files and creates the database,
		// this only appends the name to a list.
		File.AppendAllText(attached, database + "\n");
		return Tokens(w => { w.Write((byte)0x79); w.Write(0); }, w => Done(w, 0xFE, 0));
	}

	// Resolves a path as the server on Windows would: backslashes as separators, names compared without case.
	static string Find(string path)
	{
		string found = "/";
		foreach (string part in path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			if (found == null || !Directory.Exists(found))
				return null;
			else
				found = Directory.GetFileSystemEntries(found).FirstOrDefault(entry => Path.GetFileName(entry).Equals(part, StringComparison.OrdinalIgnoreCase));
		return found;
	}

	static byte[] Tokens(params Action<BinaryWriter>[] tokens)
	{
		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		foreach (Action<BinaryWriter> token in tokens)
			token(writer);
		return stream.ToArray();
	}

	static void Token(BinaryWriter writer, byte type, Action<BinaryWriter> body)
	{
		byte[] bytes = Tokens(body);
		writer.Write(type);
		writer.Write((ushort)bytes.Length);
		writer.Write(bytes);
	}

	static void Error(BinaryWriter writer, int number, byte severity, string message)
	{
		Token(writer, 0xAA, t =>
		{
			t.Write(number);
			t.Write((byte)1);
			t.Write(severity);
			t.Write((ushort)message.Length);
			t.Write(Encoding.Unicode.GetBytes(message));
			BVarChar(t, instance);
			BVarChar(t, "");
			t.Write(1);
		});
	}

	static void Done(BinaryWriter writer, byte type, ushort status)
	{
		writer.Write(type);
		writer.Write(status);
		writer.Write(new byte[10]);
	}

	static void BVarChar(BinaryWriter writer, string text)
	{
		writer.Write((byte)text.Length);
		writer.Write(Encoding.Unicode.GetBytes(text));
	}
}
