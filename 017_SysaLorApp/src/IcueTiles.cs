using System.Xml;
using System.Text.Json.Nodes;

namespace SysaLor.App;

// Which of iCUE's own LCD surfaces is on the strip, and where.
//
// iCUE keeps this and nothing else keeps it. The dashlcd store holds one entry
// per slot, each entry either a widget or "no widget", each widget with a UID
// that is the leaf of its dashboard selector URI. A dashboard carries every
// surface it has ever had, chosen or not, and neither the selectors nor the
// paths name the strip next to "Slot 1"/"Slot 2" -- so a page earns a tile by
// being in a slot and by declaring itself for this board, nowhere else.
internal static class IcueTiles
{
	static string StoragePath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
		"Corsair", "CUE5", "dashlcd", "storage");

	// Selectors and server ids carry braces and case that are not worth
	// disagreeing about.
	static string Norm(string s) => s.Trim().Trim('{', '}').ToLowerInvariant();

	public static JsonObject Find(string uid, string type)
	{
		var r = new JsonObject { ["found"] = false };
		XmlDocument doc;
		try
		{
			var xml = System.IO.File.ReadAllText(StoragePath);
			// With no resolver, external entities and DTDs in the file are not fetched.
			doc = new XmlDocument { XmlResolver = null };
			doc.LoadXml(xml);
		}
		catch (Exception e)
		{
			// "no-icue" when the storage file or its folder is absent, "unreadable" for any other
			// failure, including bad XML.
			r["error"] = e is FileNotFoundException or DirectoryNotFoundException ? "no-icue" : "unreadable";
			return r;
		}

		// One element per slot. Area colours repeat the same ids under
		// different names, so slot and size are what mark a real entry.
		var want = Norm(uid);
		var byType = new List<XmlElement>();
		XmlElement? byUid = null;
		// Matches any element, at any depth, that has both slotIndex and size children.
		foreach (XmlElement w in doc.SelectNodes("//*[slotIndex and size]")!)
		{
			var t = w.SelectSingleNode(".//typeId")?.InnerText ?? "";
			// An exact, case-sensitive typeId match. An empty type matches nothing.
			if (type.Length > 0 && t == type) byType.Add(w);
			if (want.Length > 0 && byUid == null)
				// Braced ids only: the entry's own id or its base id, equal to
				// the uid asked for or contained in it.
				foreach (XmlNode id in w.SelectNodes("id | .//base/id")!)
					if (id.InnerText.StartsWith('{') && (Norm(id.InnerText) == want || want.Contains(Norm(id.InnerText)))) { byUid = w; break; }
		}

		// A type works anywhere; a widget-id match says where. Several placed
		// instances of one type are indistinguishable from here, so the newest
		// alone would be a wrong answer given most of the time.
		bool exact = false;
		// Falls back to the type only when exactly one entry of it is placed.
		if (byUid == null && byType.Count == 1) { byUid = byType[0]; exact = true; }

		// The count is reported even when no entry is found.
		r["placed"] = byType.Count;
		if (byUid == null) return r;

		// A missing or non-numeric value leaves slot or size at 0.
		int.TryParse(byUid.SelectSingleNode("slotIndex")?.InnerText, out var slot);
		int.TryParse(byUid.SelectSingleNode("size")?.InnerText, out var size);
		r["found"] = true;
		r["slot"] = slot;
		r["size"] = size;
		r["byType"] = exact;
		return r;
	}
}
