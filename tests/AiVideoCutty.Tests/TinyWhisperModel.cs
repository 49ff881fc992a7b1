// Writes a tiny whisper.cpp ggml model with random (seeded) weights, for tests: no canned data.
// Layout follows whisper.cpp's whisper_model_load for the legacy "ggml" format (magic 0x67676d6c):
// hparams, mel filters, vocab, then tensors as (n_dims, name length, type, ne[], name, data).
// The model transcribes garbage, but Whisper.net can load it and run ProcessAsync to completion.
using System.Text;

namespace AiVideoCutty.Tests;

internal static class TinyWhisperModel
{
    const int NVocab = 51864;   // English-only vocabulary size (51865+ would mean multilingual)
    const int AudioCtx = 1500;  // 30 s of mel frames after the stride-2 conv, as whisper_full expects
    const int TextCtx = 448;
    const int S = 8;            // n_audio_state == n_text_state
    const int Heads = 1, Layers = 1, Mels = 80, NFft = 201;
    const int TextTokens = 50256; // ordinary tokens; the loader names EOT, SOT, languages, timestamps itself

    public static void Write(string path)
    {
        var rng = new Random(12345);
        using var w = new BinaryWriter(File.Create(path));

        w.Write(0x67676d6c);
        // n_vocab, n_audio_ctx/state/head/layer, n_text_ctx/state/head/layer, n_mels, ftype (1 = f16)
        foreach (var v in new[] { NVocab, AudioCtx, S, Heads, Layers, TextCtx, S, Heads, Layers, Mels, 1 })
            w.Write(v);

        w.Write(Mels);
        w.Write(NFft);
        for (var i = 0; i < Mels * NFft; i++)
            w.Write(rng.NextSingle() * 0.02f);

        // Synthetic words; " " must exist (suppress_blank looks it up and throws otherwise).
        w.Write(TextTokens);
        for (var i = 0; i < TextTokens; i++)
        {
            var word = Encoding.ASCII.GetBytes(i < 95 ? ((char)(' ' + i)).ToString() : $" w{i}");
            w.Write(word.Length);
            w.Write(word);
        }

        void Tensor(string name, params int[] ne)
        {
            // Big matrices are stored in the model's ftype (f16); embeddings, biases and norms stay f32.
            var f16 = ne.Length > 1 && !name.EndsWith("bias") && !name.EndsWith("positional_embedding");
            var bytes = Encoding.ASCII.GetBytes(name);
            w.Write(ne.Length);
            w.Write(bytes.Length);
            w.Write(f16 ? 1 : 0);
            foreach (var n in ne) w.Write(n);
            w.Write(bytes);
            var count = ne.Aggregate(1, (a, b) => a * b);
            for (var i = 0; i < count; i++)
            {
                var x = rng.NextSingle() - 0.5f;
                if (f16) w.Write((Half)x); else w.Write(x);
            }
        }

        void Block(string p, bool cross)
        {
            foreach (var a in cross ? new[] { "attn", "cross_attn" } : new[] { "attn" })
            {
                Tensor($"{p}{a}_ln.weight", S);
                Tensor($"{p}{a}_ln.bias", S);
                foreach (var m in new[] { "query", "key", "value", "out" })
                {
                    Tensor($"{p}{a}.{m}.weight", S, S);
                    if (m != "key") Tensor($"{p}{a}.{m}.bias", S);
                }
            }
            Tensor(p + "mlp_ln.weight", S);
            Tensor(p + "mlp_ln.bias", S);
            Tensor(p + "mlp.0.weight", S, 4 * S);
            Tensor(p + "mlp.0.bias", 4 * S);
            Tensor(p + "mlp.2.weight", 4 * S, S);
            Tensor(p + "mlp.2.bias", S);
        }

        // Dimensions are in ggml order (ne[0] is the fastest-varying one).
        Tensor("encoder.positional_embedding", S, AudioCtx);
        Tensor("encoder.conv1.weight", 3, Mels, S);
        Tensor("encoder.conv1.bias", 1, S);
        Tensor("encoder.conv2.weight", 3, S, S);
        Tensor("encoder.conv2.bias", 1, S);
        Tensor("encoder.ln_post.weight", S);
        Tensor("encoder.ln_post.bias", S);
        for (var l = 0; l < Layers; l++) Block($"encoder.blocks.{l}.", cross: false);

        Tensor("decoder.positional_embedding", S, TextCtx);
        Tensor("decoder.token_embedding.weight", S, NVocab);
        Tensor("decoder.ln.weight", S);
        Tensor("decoder.ln.bias", S);
        for (var l = 0; l < Layers; l++) Block($"decoder.blocks.{l}.", cross: true);
    }
}
