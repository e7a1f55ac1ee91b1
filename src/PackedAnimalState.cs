/*
 * Checks and serialises the state of an animal stored in an item's custom data. AnimalRules holds
 * the allowed prefabs and the range and text checks that PackedAnimalState.Valid relies on. Encode
 * requires Valid, writes the fields in a fixed order with BinaryWriter, appends a SHA-256 hash of
 * the body, and Base64-encodes the result. TryDecode reverses this, checking size, hash, magic
 * value, exact consumption of the body, the expected prefab and Valid. TryItem decodes only when
 * the item's animal status is "ready" and its transaction id is an "N"-format GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace PortableShips;
internal static class AnimalRules
{
    /// <summary>
    /// Known matches these prefab names exactly and case-sensitively through Array.IndexOf.
    /// </summary>
    internal static readonly string[] Prefabs = { "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_Calf", "Hen", "Chicken", "Asksvin", "Asksvin_hatchling", "Moose", "Moose_calf", "rae_OdinHorse", "rae_Offspring_Normal", "Fox_TW", "FoxCub_TW", "Razorback_TW", "RazorbackPiggy_TW", "BlackBear_TW", "BlackBearCub_TW", "GrizzlyBear_TW", "GrizzlyBearCub_TW", "Prowler_TW", "ProwlerCub_TW", "ArcticBear_TW", "ArcticBearCub_TW", "BearCubBase_TW" };
    internal static bool Known(string prefab) => Array.IndexOf(Prefabs, prefab) >= 0;
    internal static bool CanSaddle(string prefab) => prefab=="Lox"||prefab=="Asksvin"||prefab=="Moose"||prefab=="rae_OdinHorse"||prefab=="Razorback_TW"||prefab=="BlackBear_TW"||prefab=="GrizzlyBear_TW"||prefab=="Prowler_TW"||prefab=="ArcticBear_TW";
    internal static bool Horse(string prefab) => prefab=="rae_OdinHorse"||prefab=="rae_Offspring_Normal";
    internal static bool Finite(float v) => !float.IsNaN(v)&&!float.IsInfinity(v);
    internal static bool Number(float v, float low, float high) => Finite(v)&&v>=low&&v<=high;
    /// <summary>
    /// Rejects null, values longer than limit UTF-16 units, control characters, line and paragraph
    /// separators, and unpaired surrogates. A surrogate pair counts as two units toward the limit.
    /// </summary>
    internal static bool Text(string value, int limit)
    {
        if(value==null||value.Length>limit) return false;
        for(int i=0;i<value.Length;i++)
        {
            char c=value[i];
            if(char.IsControl(c)||c=='\u2028'||c=='\u2029') return false;
            if(char.IsHighSurrogate(c)){ i++; if(i>=value.Length||!char.IsLowSurrogate(value[i])) return false; }
            else if(char.IsLowSurrogate(c)) return false;
        }
        return true;
    }
    /// <summary>
    /// Swaps '&lt;', '&gt;' and '$' for full-width lookalikes, so text shown through this call
    /// contains none of those three characters.
    /// </summary>
    internal static string Display(string value) => value.Replace('<','〈').Replace('>','〉').Replace('$','＄');
}
internal sealed class AnimalTint
{
    internal int Renderer;
    internal int Material;
    internal int Flags;
    internal float[] Values = new float[11];
    /// <summary>
    /// These ranges keep Renderer, Material and Flags inside the single bytes Encode writes for
    /// them. Values must be exactly 11 finite floats in [-100, 100].
    /// </summary>
    internal bool Valid => Renderer>=0&&Renderer<128&&Material>=0&&Material<16&&Flags>0&&Flags<=31&&Values!=null&&Values.Length==11&&Values.All(v=>AnimalRules.Number(v,-100f,100f));
}
internal sealed class PackedAnimalState
{
    /// <summary>
    /// Limits the Base64 length both when encoding and before decoding.
    /// </summary>
    internal const int MaxEncoded = 16384;
    const int Magic = 0x50534131;
    /// <summary>
    /// Strict UTF-8 without a BOM. Invalid bytes throw a DecoderFallbackException, which is an
    /// ArgumentException and so is caught in TryDecode.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    internal string Prefab = "";
    internal string Identity = "";
    internal string Name = "";
    internal string Author = "";
    internal float Health;
    internal float MaxHealth;
    internal int Level = 1;
    internal bool Saddle;
    /// <summary>
    /// -1 marks a non-horse animal. A horse needs a value in 0..1023.
    /// </summary>
    internal int HorseMaterial = -1;
    internal bool HorseArmor;
    internal bool HorseWaiting;
    internal float ScaleX = 1f;
    internal float ScaleY = 1f;
    internal float ScaleZ = 1f;
    internal int RandomSeed = -1;
    internal double AgeSeconds;
    internal float FedSeconds;
    /// <summary>
    /// -1 means no pregnancy. Any other value must lie in [0, 1e6].
    /// </summary>
    internal float PregnancySeconds = -1f;
    internal int LovePoints;
    internal float Stamina;
    internal AnimalTint[] Tints = Array.Empty<AnimalTint>();
    internal bool Valid
    {
        get
        {
            if(!AnimalRules.Known(Prefab)||!Guid.TryParseExact(Identity,"N",out _)||!AnimalRules.Number(Health,1e-6f,1e8f)||!AnimalRules.Number(MaxHealth,Health,1e8f)||Level<1||Level>100) return false;
            // Horse prefabs need a material index, and only rae_OdinHorse may have armour. Every
            // other prefab must keep the defaults -1, false and false.
            bool horseOk=AnimalRules.Horse(Prefab)?HorseMaterial>=0&&HorseMaterial<=1023&&(!HorseArmor||Prefab=="rae_OdinHorse"):HorseMaterial==-1&&!HorseArmor&&!HorseWaiting;
            if(!horseOk||!AnimalRules.Text(Name,128)||!AnimalRules.Text(Author,256)||(Saddle&&!AnimalRules.CanSaddle(Prefab))) return false;
            if(!AnimalRules.Number(ScaleX,.05f,20f)||!AnimalRules.Number(ScaleY,.05f,20f)||!AnimalRules.Number(ScaleZ,.05f,20f)||RandomSeed<-1||RandomSeed>1000000000) return false;
            if(double.IsNaN(AgeSeconds)||double.IsInfinity(AgeSeconds)||AgeSeconds<0d||AgeSeconds>1e9||!AnimalRules.Number(FedSeconds,0f,1e6f)) return false;
            if(PregnancySeconds!=-1f&&!AnimalRules.Number(PregnancySeconds,0f,1e6f)) return false;
            if(LovePoints<0||LovePoints>1000000||!AnimalRules.Number(Stamina,0f,1e6f)||Tints==null||Tints.Length>64) return false;
            if(!Tints.All(t=>t!=null&&t.Valid)) return false;
            // Each (Renderer, Material) pair must be unique. Material is below 16, so
            // Renderer*16+Material identifies the pair, for example (2, 3) gives 35.
            return Tints.Select(t=>t.Renderer*16+t.Material).Distinct().Count()==Tints.Length;
        }
    }
    internal string Encode()
    {
        // Validating first ensures the byte casts below cannot truncate: there are at most 64
        // tints, Renderer is below 128 and Flags is at most 31.
        if(!Valid) throw new InvalidOperationException("Animal state cannot be preserved safely. Animal unchanged.");
        byte[] body;
        using(var stream=new MemoryStream())
        {
            // Disposing the writer flushes it before ToArray. leaveOpen stops the writer from
            // closing the stream.
            using(var writer=new BinaryWriter(stream,Utf8,true))
            {
                writer.Write(Magic);
                WriteText(writer,Prefab); WriteText(writer,Identity); WriteText(writer,Name); WriteText(writer,Author);
                writer.Write(Health); writer.Write(MaxHealth); writer.Write(Level); writer.Write(Saddle);
                writer.Write(HorseMaterial); writer.Write(HorseArmor); writer.Write(HorseWaiting);
                writer.Write(ScaleX); writer.Write(ScaleY); writer.Write(ScaleZ); writer.Write(RandomSeed);
                writer.Write(AgeSeconds); writer.Write(FedSeconds); writer.Write(PregnancySeconds); writer.Write(LovePoints); writer.Write(Stamina);
                writer.Write((byte)Tints.Length);
                foreach(var tint in Tints)
                {
                    writer.Write((byte)tint.Renderer); writer.Write((byte)tint.Material); writer.Write((byte)tint.Flags);
                    foreach(var value in tint.Values) writer.Write(value);
                }
            }
            body=stream.ToArray();
        }
        using(var sha=SHA256.Create())
        {
            // The layout is the body followed by its 32-byte SHA-256 hash.
            var encoded=Convert.ToBase64String(body.Concat(sha.ComputeHash(body)).ToArray());
            if(encoded.Length>MaxEncoded) throw new InvalidOperationException("Animal state is too large; animal unchanged.");
            return encoded;
        }
    }
    static void WriteText(BinaryWriter writer, string text)
    {
        var bytes=Utf8.GetBytes(text);
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }
    static string ReadText(BinaryReader reader, int limit)
    {
        int length=reader.ReadUInt16();
        // Caps the byte length at four bytes per allowed character before reading.
        // AnimalRules.Text then checks the exact character limit after decoding.
        if(length>limit*4) throw new InvalidDataException("Animal text exceeds limit.");
        var bytes=reader.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is turned into an exception here.
        if(bytes.Length!=length) throw new EndOfStreamException();
        var text=Utf8.GetString(bytes);
        if(!AnimalRules.Text(text,limit)) throw new InvalidDataException("Invalid animal text.");
        return text;
    }
    internal static bool TryDecode(string encoded, string expectedPrefab, out PackedAnimalState state)
    {
        state=null;
        if(!AnimalRules.Known(expectedPrefab)||string.IsNullOrEmpty(encoded)||encoded.Length>MaxEncoded) return false;
        try
        {
            var raw=Convert.FromBase64String(encoded);
            // Requires the 32-byte hash plus at least 32 bytes of body.
            if(raw.Length<64) return false;
            int bodyLength=raw.Length-32;
            using(var sha=SHA256.Create())
            {
                // The hash is compared before any parsing, so corrupted bodies are rejected
                // without being read.
                if(!sha.ComputeHash(raw,0,bodyLength).SequenceEqual(raw.Skip(bodyLength))) return false;
                using(var stream=new MemoryStream(raw,0,bodyLength,false))
                using(var reader=new BinaryReader(stream,Utf8))
                {
                    if(reader.ReadInt32()!=Magic) return false;
                    // Object initialisers run in textual order, so these reads must keep the exact
                    // field order used by Encode.
                    var result=new PackedAnimalState
                    {
                        Prefab=ReadText(reader,48), Identity=ReadText(reader,32), Name=ReadText(reader,128), Author=ReadText(reader,256),
                        Health=reader.ReadSingle(), MaxHealth=reader.ReadSingle(), Level=reader.ReadInt32(), Saddle=reader.ReadBoolean(),
                        HorseMaterial=reader.ReadInt32(), HorseArmor=reader.ReadBoolean(), HorseWaiting=reader.ReadBoolean(),
                        ScaleX=reader.ReadSingle(), ScaleY=reader.ReadSingle(), ScaleZ=reader.ReadSingle(), RandomSeed=reader.ReadInt32(),
                        AgeSeconds=reader.ReadDouble(), FedSeconds=reader.ReadSingle(), PregnancySeconds=reader.ReadSingle(), LovePoints=reader.ReadInt32(), Stamina=reader.ReadSingle()
                    };
                    int count=reader.ReadByte();
                    if(count>64) return false;
                    result.Tints=new AnimalTint[count];
                    for(int i=0;i<count;i++)
                    {
                        var tint=new AnimalTint{ Renderer=reader.ReadByte(), Material=reader.ReadByte(), Flags=reader.ReadByte() };
                        for(int v=0;v<tint.Values.Length;v++) tint.Values[v]=reader.ReadSingle();
                        result.Tints[i]=tint;
                    }
                    // Leftover bytes, a different prefab, or values outside the Valid ranges all
                    // reject the data.
                    if(stream.Position!=bodyLength||result.Prefab!=expectedPrefab||!result.Valid) return false;
                    state=result;
                    return true;
                }
            }
        }
        catch(Exception e) when (e is FormatException||e is InvalidDataException||e is IOException||e is ArgumentException||e is OverflowException)
        {
            return false;
        }
    }
    internal static bool TryItem(IDictionary<string,string> data, string prefab, int stack, out PackedAnimalState state)
    {
        state=null;
        // Decoding happens only for a single-item stack whose AnimalState is "ready" and whose
        // AnimalTransaction is an "N"-format GUID.
        return stack==1&&data.TryGetValue("PortableShips.AnimalState",out string status)&&status=="ready"&&data.TryGetValue("PortableShips.AnimalTransaction",out string tx)&&Guid.TryParseExact(tx,"N",out _)&&data.TryGetValue("PortableShips.Animal",out string encoded)&&TryDecode(encoded,prefab,out state);
    }
}
