# Writes data/tester/2025-06-01_12-00-00/gaze.model: a tiny ONNX brightness-centroid net, XOR-obfuscated like src/NeuralNetwork.cs expects.
import os, struct
def vi(n):
    b = b""
    while True:
        if n < 0x80: return b + bytes([n])
        b += bytes([n & 0x7F | 0x80]); n >>= 7
def f(k, v):
    if isinstance(v, int): return vi(k << 3) + vi(v)
    if isinstance(v, str): v = v.encode()
    return vi(k << 3 | 2) + vi(len(v)) + v
def tensor(name, dims, typ, raw):
    return b"".join(f(1, d) for d in dims) + f(2, typ) + f(8, name) + f(9, raw)
def value(name, dims):
    shape = b"".join(f(1, f(1, d)) for d in dims)
    return f(1, name) + f(2, f(1, f(1, 1) + f(2, shape)))
def node(op, ins, out):
    return b"".join(f(1, i) for i in ins) + f(2, out) + f(3, out) + f(4, op)
fl = lambda xs: struct.pack("<%df" % len(xs), *xs)
grid = [v for k in range(1024) for v in ((k % 32 + .5) / 32, (k // 32 + .5) / 32)]
graph = b"".join([
    f(1, node("Reshape", ["image", "shape"], "flat")),
    f(1, node("MatMul", ["flat", "G"], "num")),
    f(1, node("MatMul", ["flat", "ones"], "den")),
    f(1, node("Div", ["num", "den"], "centroid")),
    f(1, node("Mul", ["eye_side", "zero"], "side0")),
    f(1, node("Add", ["centroid", "side0"], "gaze")),
    f(2, "centroid"),
    f(5, tensor("shape", [2], 7, struct.pack("<2q", 1, 1024))),
    f(5, tensor("G", [1024, 2], 1, fl(grid))),
    f(5, tensor("ones", [1024, 1], 1, fl([1.0] * 1024))),
    f(5, tensor("zero", [], 1, fl([0.0]))),
    f(11, value("image", [1, 1, 32, 32])),
    f(11, value("eye_side", [1])),
    f(12, value("gaze", [1, 2]))])
model = f(1, 7) + f(2, "make_sample_model") + f(7, graph) + f(8, f(1, "") + f(2, 13))
key = "".join("KEY_PART_%d_PLACEHOLDER" % i for i in range(1, 5)).encode()
out = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data/tester/2025-06-01_12-00-00/gaze.model")
with open(out, "wb") as fh: fh.write(bytes(b ^ key[i % len(key)] for i, b in enumerate(model)))
