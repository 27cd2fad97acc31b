#!/usr/bin/env python3
"""Stand-in for whisper.cpp's `whisper-server` (the speech-to-text server AiSubsPack downloads).

Answers what AiSubsServers asks of it, on the host and port it is started with:
  GET  /health     -> {"status":"ok"}
  POST /inference  -> multipart form: file (16-bit PCM WAV), language (code or "auto"),
                      response_format ("verbose_json" or "json")
It really listens to the WAV it is sent: every voiced stretch (20 ms frames louder than a
threshold, short gaps bridged) becomes one segment, timed from the piece's start, whose text
names the stretch's pitch and times (e.g. "tone 440 Hz 1.20-2.50s"). The language is the hint,
or "english" when asked to detect. Like the real server it will not start without its model (-m).
"""
import math
import struct
from stand_in import JsonHandler, read_body, serve

NAMES = {"en": "english", "ko": "korean", "ja": "japanese", "zh": "chinese", "de": "german", "fr": "french"}
FRAME = 0.02        # seconds per energy frame
LOUD = 500          # RMS above which a frame is voiced
BRIDGE = 0.3        # gaps shorter than this stay inside one stretch
SHORTEST = 0.1      # stretches shorter than this are dropped



def parse_multipart(body, content_type):
    boundary = None
    for part in content_type.split(";"):
        part = part.strip()
        if part.startswith("boundary="):
            boundary = part[len("boundary="):].strip('"')
    fields = {}
    if not boundary:
        return fields
    for chunk in body.split(b"--" + boundary.encode()):
        if b"\r\n\r\n" not in chunk:
            continue
        head, data = chunk.split(b"\r\n\r\n", 1)
        if data.endswith(b"\r\n"):
            data = data[:-2]
        for line in head.decode("utf-8", "replace").split("\r\n"):
            if line.lower().startswith("content-disposition"):
                for item in line.split(";"):
                    item = item.strip()
                    if item.startswith("name="):
                        fields[item[5:].strip('"')] = data
    return fields


def read_wav(data):
    """Samples and rate of a PCM 16-bit mono WAV."""
    if data[:4] != b"RIFF" or data[8:12] != b"WAVE":
        raise ValueError("not a WAV file")
    at, rate, samples = 12, 16000, b""
    while at + 8 <= len(data):
        tag, size = data[at:at + 4], struct.unpack("<I", data[at + 4:at + 8])[0]
        chunk = data[at + 8:at + 8 + size]
        if tag == b"fmt ":
            fmt, channels, rate = struct.unpack("<HHI", chunk[:8])
            bits = struct.unpack("<H", chunk[14:16])[0]
            if fmt != 1 or channels != 1 or bits != 16:
                raise ValueError("expected 16-bit mono PCM")
        elif tag == b"data":
            samples = chunk
        at += 8 + size + (size & 1)
    count = len(samples) // 2
    return struct.unpack("<%dh" % count, samples[:count * 2]), rate


def stretches(pcm, rate):
    """Voiced stretches as (start, end) sample indexes."""
    step = int(rate * FRAME)
    found = []
    for at in range(0, len(pcm) - step + 1, step):
        frame = pcm[at:at + step]
        if math.sqrt(sum(s * s for s in frame) / step) < LOUD:
            continue
        if found and at - found[-1][1] <= BRIDGE * rate:
            found[-1][1] = at + step
        else:
            found.append([at, at + step])
    return [(begin, stop) for begin, stop in found if stop - begin >= SHORTEST * rate]


def pitch(pcm, rate):
    """Cycles per second, counted as swings from below -LOUD to above +LOUD (noise is ignored)."""
    swings, low = [], False
    for at, s in enumerate(pcm):
        if s < -LOUD:
            low = True
        elif s > LOUD and low:
            swings.append(at)
            low = False
    return (len(swings) - 1) * rate / (swings[-1] - swings[0]) if len(swings) > 1 else 0


class Handler(JsonHandler):
    name = "whisper stand-in"

    def do_POST(self):
        body = read_body(self)
        if self.path != "/inference":
            self.answer(404, {"error": "not found"})
            return
        fields = parse_multipart(body, self.headers.get("Content-Type", ""))
        if "file" not in fields:
            self.answer(400, {"error": "no 'file' field in the request"})
            return
        try:
            pcm, rate = read_wav(fields["file"])
        except (ValueError, struct.error) as error:
            self.answer(400, {"error": str(error)})
            return
        hint = fields.get("language", b"auto").decode()
        language = "english" if hint == "auto" else NAMES.get(hint, hint)
        segments = []
        for i, (begin, stop) in enumerate(stretches(pcm, rate)):
            start, end = begin / rate, stop / rate
            text = " tone %d Hz %.2f-%.2fs" % (round(pitch(pcm[begin:stop], rate)), start, end)
            segments.append({"id": i, "text": text, "start": round(start, 2), "end": round(end, 2)})
        text = "".join(s["text"] for s in segments)
        if fields.get("response_format", b"json").decode() in ("json", "verbose_json"):
            self.answer(200, {"task": "transcribe", "language": language, "duration": len(pcm) / rate,
                              "text": text, "segments": segments})
        else:
            self.answer(400, {"error": "unsupported response_format"})


def main():
    serve(Handler, "error: failed to open model '%s'", 3)


if __name__ == "__main__":
    main()
