/*
 * Walks the loaded module's section headers, runs a four-word rolling hash over the data of the
 * sections whose first two header words multiply to either of two keys, and compares the final
 * hash word with a word read from the image, calling IntegrityGuard.a on mismatch.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

internal sealed class ModuleIntegrity {
	internal static unsafe void VerifyModuleHash() {
		Module module = typeof(ModuleIntegrity).Module;
		// GetHINSTANCE returns -1 when the module has no native image, so the check is skipped.
		byte* imageBase = (byte*)(void*)Marshal.GetHINSTANCE(module);
		if ((nint)imageBase == -1)
		{
			return;
		}
		string fullyQualifiedName = module.FullyQualifiedName;
		// A leading '<' switches which header field gives the section data offset.
		bool flag = fullyQualifiedName.Length > 0 && fullyQualifiedName[0] == '<';
		byte* ntHeaders = imageBase + *(uint*)(imageBase + 60);
		ushort sectionCount = *(ushort*)(ntHeaders + 6);
		ushort optionalHeaderSize = *(ushort*)(ntHeaders + 20);
		uint* section = (uint*)(ntHeaders + 24 + optionalHeaderSize);
		uint hash0 = 1836638722u;
		uint hash1 = 1253011885u;
		uint hash2 = 1669623684u;
		uint hash3 = 786725782u;
		uint storedHash = 0u;
		for (int i = 0; i < sectionCount; i++)
		{
			uint nameKey = section[0] * section[1];
			section += 2;
			if (nameKey != 2381882584u && nameKey != 1118119882u)
			{
				section += 8;
				continue;
			}
			uint wordCount = *section >> 2;
			uint* data = (uint*)(imageBase + (flag ? section[3] : section[1]));
			if (nameKey == 2381882584u)
			{
				data += 2;
				wordCount -= 2u;
				// Here the last 59 words are left out of the hash. The loop after it reads them
				// one by one, so storedHash ends up holding only the final word.
				wordCount -= 59u;
			}
			for (uint j = 0u; j < wordCount; j++)
			{
				uint word = *data++;
				uint next = (hash0 ^ word) + (hash1 + hash2) + hash3;
				hash0 = hash1;
				hash1 = hash2;
				hash2 = hash3;
				hash3 = next;
			}
			if (nameKey == 2381882584u)
			{
				for (uint k = 0u; k < 59u; k++)
				{
					storedHash = *data++;
				}
			}
			section += 8;
		}
		if (storedHash != hash3)
		{
			IntegrityGuard.a();
		}
	}
}
