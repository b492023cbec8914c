// Build-time tool for the stand-in of the game's assembly (stubs/Assembly-CSharp), not part of the stand-in.
// The game was built by the old Mono C# compiler, whose generated names no C# source can declare: iterator
// classes "<Method>c__IteratorN" with fields "$this", "$PC", "$current" and "<local>__N", closure classes
// "<Method>c__AnonStoreyN" with methods "<>m__N". The plug-in looks these up by name. The stand-in writes each
// such class by hand and marks it, and its fields and methods, with [CompilerName("...")]; after the compile
// this tool gives every marked member its name, removes the marks and the attribute class, and rewrites the
// assembly in place (with its pdb, when there is one).
// Usage: mono CompilerNames.exe path/to/Assembly-CSharp.dll
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

internal static class Program
{
    private const string Marker = "CompilerNameAttribute";

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: CompilerNames <assembly.dll>");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        string pdb = Path.ChangeExtension(path, ".pdb");
        bool symbols = File.Exists(pdb);
        var reader = new ReaderParameters { InMemory = true };
        if (symbols)
        {
            reader.ReadSymbols = true;
            reader.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
        }
        using (ModuleDefinition module = ModuleDefinition.ReadModule(path, reader))
        {
            TypeDefinition marker = module.Types.FirstOrDefault(t => t.Name == Marker && t.Namespace == "");
            if (marker == null)
            {
                Console.WriteLine("CompilerNames: nothing to rename in " + Path.GetFileName(path));
                return 0;
            }
            int renamed = 0;
            foreach (TypeDefinition type in AllTypes(module.Types))
            {
                renamed += Rename(type, type);
                foreach (FieldDefinition field in type.Fields) renamed += Rename(field, field);
                foreach (MethodDefinition method in type.Methods) renamed += Rename(method, method);
            }
            foreach (TypeDefinition type in AllTypes(module.Types))
                foreach (CustomAttribute attribute in AllAttributes(type))
                    if (attribute.AttributeType.Name == Marker)
                        throw new InvalidOperationException("CompilerName left on a member of " + type.FullName);
            module.Types.Remove(marker);
            string temp = path + ".names.tmp";
            string tempPdb = Path.ChangeExtension(temp, ".pdb");
            module.Write(temp, new WriterParameters { WriteSymbols = symbols });
            File.Copy(temp, path, true);
            File.Delete(temp);
            if (symbols)
            {
                File.Copy(tempPdb, pdb, true);
                File.Delete(tempPdb);
            }
            Console.WriteLine("CompilerNames: " + renamed + " names given in " + Path.GetFileName(path));
        }
        return 0;
    }

    private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
    {
        foreach (TypeDefinition type in types.ToList())
        {
            yield return type;
            foreach (TypeDefinition nested in AllTypes(type.NestedTypes)) yield return nested;
        }
    }

    private static IEnumerable<CustomAttribute> AllAttributes(TypeDefinition type)
    {
        return type.CustomAttributes
            .Concat(type.Fields.SelectMany(f => f.CustomAttributes))
            .Concat(type.Methods.SelectMany(m => m.CustomAttributes));
    }

    // Gives the member the name in its [CompilerName] mark and removes the mark.
    private static int Rename(ICustomAttributeProvider provider, IMemberDefinition member)
    {
        CustomAttribute mark = provider.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == Marker);
        if (mark == null) return 0;
        member.Name = (string)mark.ConstructorArguments[0].Value;
        provider.CustomAttributes.Remove(mark);
        return 1;
    }
}
