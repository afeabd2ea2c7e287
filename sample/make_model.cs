/*
 * Builds a small vocabulary and a weight table by hand, then writes them as an ONNX graph plus the
 * matching tokenizer and config JSON. Everything is encoded with hand-written protocol-buffer
 * helpers. Each helper returns the bytes of one field or message, and Concat joins them. Token
 * ids, weight rows and label indices must stay in step across the three files.
 */
#:property PublishAot=false
// Writes the tiny sample model under models/active/onnx: model.onnx, tokenizer.json and config.json.
// It stands in for a trained BERT model: the same inputs (input_ids, attention_mask: int64
// [batch, seq]) and output (logits: float [batch, labels]), where each logit is the mean, over the
// attended tokens, of a per-token label weight, so chosen words drive chosen labels.
// Run from this folder with: dotnet run make_model.cs
using System.Text;
using System.Text.Json;

// The label order here becomes the id2label order in config.json and the column order of the
// weight table.
string[] labels = ["Invoice", "Contract", "Letter", "__unknown__"];
string[] special = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", "[MASK]"];
// Each word drives the label at its index with weight 4; the last group is neutral.
string[][] words =
[
    ["invoice", "payment", "amount", "due", "total"],
    ["contract", "agreement", "party", "clause", "signed"],
    ["letter", "dear", "sincerely", "regards", "yours"],
    ["lorem", "ipsum", "dolor"],
    ["the", "a", "of", "and", "to", "is", "this", "page"],
];
// With three Invoice words between [CLS] and [SEP], five tokens are attended, so the Invoice logit
// is 3 * 4 / 5 = 2.4.
const float Weight = 4f;

// Special tokens take ids 0 to 4 in this order. That matches the ids written into added_tokens,
// pad_token_id 0 and the cls and sep ids in the post-processor.
var vocab = new List<string>(special);
// Each weights row belongs to the token with the same index in vocab. Special tokens get all-zero
// rows.
var weights = new List<float[]>(special.Select(_ => new float[labels.Length]));
for (int group = 0; group < words.Length; group++)
{
    foreach (string word in words[group])
    {
        var row = new float[labels.Length];
        // Group 3 (lorem, ipsum, dolor) drives the last label. Group 4 has index 4, which is not
        // below the label count, so it keeps a zero row.
        if (group < labels.Length) row[group] = Weight;
        vocab.Add(word);
        weights.Add(row);
    }
}

string folder = Path.Combine("models", "active", "onnx");
Directory.CreateDirectory(folder);
// The rows are flattened row-major into a [vocabSize, labelCount] table, so Gather on axis 0 picks
// one row per token id.
File.WriteAllBytes(Path.Combine(folder, "model.onnx"), Model(vocab.Count, labels.Length, weights.SelectMany(row => row).ToArray()));

var json = new JsonSerializerOptions { WriteIndented = true };
File.WriteAllText(Path.Combine(folder, "config.json"), JsonSerializer.Serialize(new Dictionary<string, object>
{
    ["model_type"] = "bert",
    ["pad_token_id"] = 0,
    ["id2label"] = labels.Select((label, index) => (label, index)).ToDictionary(item => item.index.ToString(), item => item.label),
}, json));
File.WriteAllText(Path.Combine(folder, "tokenizer.json"), JsonSerializer.Serialize(new Dictionary<string, object?>
{
    ["version"] = "1.0",
    ["truncation"] = null,
    ["padding"] = null,
    ["added_tokens"] = special.Select((token, id) => new Dictionary<string, object>
    {
        ["id"] = id, ["content"] = token, ["single_word"] = false, ["lstrip"] = false,
        ["rstrip"] = false, ["normalized"] = false, ["special"] = true,
    }),
    ["normalizer"] = new Dictionary<string, object?>
    {
        ["type"] = "BertNormalizer", ["clean_text"] = true, ["handle_chinese_chars"] = true,
        ["strip_accents"] = null, ["lowercase"] = true,
    },
    ["pre_tokenizer"] = new Dictionary<string, object> { ["type"] = "BertPreTokenizer" },
    ["post_processor"] = new Dictionary<string, object>
    {
        ["type"] = "BertProcessing", ["sep"] = new object[] { "[SEP]", 3 }, ["cls"] = new object[] { "[CLS]", 2 },
    },
    ["decoder"] = new Dictionary<string, object> { ["type"] = "WordPiece", ["prefix"] = "##", ["cleanup"] = true },
    ["model"] = new Dictionary<string, object>
    {
        ["type"] = "WordPiece", ["unk_token"] = "[UNK]", ["continuing_subword_prefix"] = "##",
        ["max_input_chars_per_word"] = 100, ["vocab"] = vocab.Select((word, id) => (word, id)).ToDictionary(item => item.word, item => item.id),
    },
}, json));

// ONNX is protocol buffers; each helper writes one message by its field numbers in onnx.proto.
static byte[] Model(int vocabSize, int labelCount, float[] weights)
{
    // The graph looks up per-token rows as [batch, seq, labels] and zeroes padded tokens with the
    // mask widened to [batch, seq, 1]. It then sums over tokens and divides by the attended-token
    // count, which is kept as [batch, 1] so it broadcasts across the labels.
    byte[] graph = Concat(
        Node("Gather", ["weights", "input_ids"], ["token_logits"], Attribute("axis", 0)),
        Node("Cast", ["attention_mask"], ["mask"], Attribute("to", 1)),
        Node("Unsqueeze", ["mask", "axis_labels"], ["mask3"]),
        Node("Mul", ["token_logits", "mask3"], ["masked"]),
        Node("ReduceSum", ["masked", "axis_tokens"], ["summed"], Attribute("keepdims", 0)),
        Node("ReduceSum", ["mask", "axis_tokens"], ["count"], Attribute("keepdims", 1)),
        Node("Div", ["summed", "count"], ["logits"]),
        Bytes(2, Encoding.UTF8.GetBytes("sample")),
        Bytes(5, Tensor("weights", 1, [vocabSize, labelCount], weights.SelectMany(BitConverter.GetBytes).ToArray())),
        Bytes(5, Tensor("axis_tokens", 7, [1], BitConverter.GetBytes(1L))),
        Bytes(5, Tensor("axis_labels", 7, [1], BitConverter.GetBytes(2L))),
        Bytes(11, ValueInfo("input_ids", 7, "batch", "sequence")),
        Bytes(11, ValueInfo("attention_mask", 7, "batch", "sequence")),
        Bytes(12, ValueInfo("logits", 1, "batch", null, labelCount)));
    // Model fields: 1 is a version number, 2 the producer name, 7 the graph and 8 one opset
    // import.
    return Concat(Varint(1, 8), Text(2, "make_model"), Bytes(7, graph), Bytes(8, Concat(Text(1, ""), Varint(2, 13))));
}

// Node fields: inputs (1), outputs (2), a name taken from the first output (3), the operator (4)
// and attributes (5). The whole node is wrapped as graph field 1.
static byte[] Node(string op, string[] inputs, string[] outputs, params byte[][] attributes) =>
    Bytes(1, Concat([.. inputs.Select(input => Text(1, input)), .. outputs.Select(output => Text(2, output)),
        Text(3, outputs[0]), Text(4, op), .. attributes.Select(attribute => Bytes(5, attribute))]));

// An INT attribute (type 2).
static byte[] Attribute(string name, long value) => Concat(Text(1, name), Varint(3, value), Varint(20, 2));

// Tensor fields: each dimension (1), data type (2), name (8) and the raw bytes (9).
static byte[] Tensor(string name, int dataType, long[] dims, byte[] raw) =>
    Concat([.. dims.Select(dim => Varint(1, dim)), Varint(2, dataType), Text(8, name), Bytes(9, raw)]);

// A tensor type whose dimensions are named (dynamic) or, where the name is null, fixed.
static byte[] ValueInfo(string name, int elementType, string batch, string? second, long secondSize = 0)
{
    // A fixed dimension is written as a value (field 1), a dynamic one as a name (field 2).
    byte[] shape = Concat(Bytes(1, Text(2, batch)), Bytes(1, second is null ? Varint(1, secondSize) : Text(2, second)));
    return Concat(Text(1, name), Bytes(2, Bytes(1, Concat(Varint(1, elementType), Bytes(2, shape)))));
}

static byte[] Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

// Wire type 2 is length-delimited: key, then the byte length as a varint, then the bytes.
static byte[] Bytes(int field, byte[] value) => Concat(Key(field, 2), Raw((ulong)value.Length), value);

static byte[] Varint(int field, long value) => Concat(Key(field, 0), Raw((ulong)value));

// For example, field 5 with wire type 2 gives 5 << 3 | 2 = 42.
static byte[] Key(int field, int wireType) => Raw((ulong)(field << 3 | wireType));

static byte[] Raw(ulong value)
{
    var bytes = new List<byte>();
    do
    {
        byte low = (byte)(value & 0x7F);
        value >>= 7;
        // Seven bits go into each byte, low bits first, with the high bit set on every byte but
        // the last. For example, 300 becomes 0xAC, 0x02.
        bytes.Add(value == 0 ? low : (byte)(low | 0x80));
    } while (value != 0);
    return bytes.ToArray();
}

static byte[] Concat(params byte[][] parts) => parts.SelectMany(part => part).ToArray();
