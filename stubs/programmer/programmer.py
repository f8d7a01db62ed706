#!/usr/bin/env python3
"""Stands in for the BRASALIA Smart Clone USB programmer box (a USB-CDC serial device) and the
parts wired to it: an SPI flash, an I2C EEPROM, an eMMC socket, an IR receiver/LED, and behind its
UART bridge a TV board with a U-Boot-like console and a Linux shell.

It opens a pseudo-terminal, links it as /dev/ttyACM<N> (argument 2) and answers the protocol of
src/SmartClone/Protocol/CdcProgrammer.cs: request [cmd][lenHi][lenLo][data][xor], reply
[cmd][status][lenHi][lenLo][data][xor]; pushed UART_DATA 0x63 and IR_DATA 0x72 frames.
All state lives in files under the state directory (argument 1):
  device.json   name/version/serial, which chip sits in the socket ("spi"/"eeprom"), its SPI JEDEC id,
                the TV board's baud (read on every request)
  spi.bin, eeprom.bin, emmc_{user,boot1,boot2,rpmb}.bin, emmc_ext_csd.bin, emmc_cid.bin
  ir_queue.txt  remote presses to send while IR capture runs, one per line: "nec <addr> <cmd>"
  ir_sent.txt   frames the PC asked the IR LED to send
  tv_env.txt, tv_store.bin, tv_usb/   the TV board's saved U-Boot environment, eMMC store, USB stick
"""
import json, os, re, select, struct, sys, threading, time, tty

STATE, LINK = sys.argv[1], sys.argv[2]
P = lambda n: os.path.join(STATE, n)
OK, FAIL, NOT_SUPPORTED = 0, 1, 3
MiB = 1 << 20


def blob(name, size, fill=b'\0'):
    if not os.path.exists(P(name)):
        with open(P(name), 'wb') as f:
            if fill == b'\0': f.truncate(size)
            else: f.write(fill * size)
    return P(name)


def rd(name, off, n):
    with open(P(name), 'rb') as f:
        f.seek(off); return f.read(n)


def wr(name, off, data):
    with open(P(name), 'r+b') as f:
        f.seek(off); f.write(data)


def xor(b):
    x = 0
    for c in b: x ^= c
    return x


def cfg():
    with open(P('device.json')) as f: return json.load(f)


def crc7(data):
    crc = 0
    for byte in data:
        for i in range(8):
            bit = ((byte >> (7 - i)) & 1) ^ ((crc >> 6) & 1)
            crc = ((crc << 1) & 0x7f) ^ (0x09 if bit else 0)
    return crc


def make_ext_csd(user_bytes, rev=8, eol=(1, 2, 1)):
    e = bytearray(512)
    e[192] = rev                                   # EXT_CSD_REV (eMMC 5.1)
    e[196] = 0x57                                  # DEVICE_TYPE
    e[168] = 4                                     # RPMB_SIZE_MULT x128 KiB
    e[226] = 32                                    # BOOT_SIZE_MULT x128 KiB
    e[179] = 0x48                                  # PARTITION_CONFIG: boot ack, boot from BOOT1
    e[212:216] = (user_bytes // 512).to_bytes(4, 'little')   # SEC_COUNT
    e[267], e[268], e[269] = eol                   # PRE_EOL_INFO, LIFE_TIME_EST_A/B
    return e


def make_cid(serial):
    c = bytearray([0x15, 0x01, 0x00]) + b'8GTF4R' + bytes([0x10]) + serial.to_bytes(4, 'big') + bytes([0x71])
    return c + bytes([(crc7(c) << 1) | 1])


def make_logo():
    """An Amlogic AML_RES! logo image holding one 'bootup' BMP."""
    w, h = 96, 54
    px = bytes([0x40, 0x20, 0xc0]) * (w * h)
    bmp = b'BM' + struct.pack('<IIIIiiHHIIiiII', 54 + len(px), 0, 54, 40, w, h, 1, 24, 0, len(px), 2835, 2835, 0, 0) + px
    hdr, item = bytearray(64), bytearray(64)
    hdr[8:16] = b'AML_RES!'; hdr[16:24] = struct.pack('<ii', 128 + len(bmp), 1)
    item[8:16] = struct.pack('<ii', len(bmp), 128); item[32:38] = b'bootup'
    return bytes(hdr + item) + bmp


def init_state():
    os.makedirs(P('tv_usb'), exist_ok=True)
    if not os.path.exists(P('device.json')):
        with open(P('device.json'), 'w') as f:
            json.dump({'name': 'SMART CLONE', 'version': [1, 7, 2], 'serial': 'SC2-0417-2291',
                       'socket': 'spi', 'spi_jedec': 'EF4014', 'board_baud': 115200, 'sd_card': False}, f, indent=1)
    blob('spi.bin', 1 << int(cfg()['spi_jedec'][4:6], 16), b'\xff')
    blob('eeprom.bin', 32768, b'\xff')
    blob('emmc_user.bin', 64 * MiB); blob('emmc_boot1.bin', 4 * MiB); blob('emmc_boot2.bin', 4 * MiB)
    blob('emmc_rpmb.bin', 512 * 1024)
    if not os.path.exists(P('emmc_ext_csd.bin')):
        open(P('emmc_ext_csd.bin'), 'wb').write(make_ext_csd(64 * MiB))
        open(P('emmc_cid.bin'), 'wb').write(make_cid(0x1A2B3C4D))
    if not os.path.exists(P('tv_store.bin')):
        blob('tv_store.bin', STORE_END)
        hdr = bytearray(0x800); hdr[0:8] = b'ANDROID!'; hdr[40:44] = (4).to_bytes(4, 'little')
        hdr[16:20] = ((11 << 25) | (23 << 4) | 6).to_bytes(4, 'little')   # Android 11, patch 2023-06
        wr('tv_store.bin', PARTS['boot_a'][0], hdr)
        wr('tv_store.bin', PARTS['logo'][0], make_logo())
        open(P('tv_ext_csd.bin'), 'wb').write(make_ext_csd(STORE_END, eol=(1, 3, 2)))
    if not os.path.exists(P('tv_env.txt')):
        with open(P('tv_env.txt'), 'w') as f:
            f.write('bootdelay=2\nbaudrate=115200\nactive_slot=_a\nosd_reverse=0\nvideo_reverse=0\n'
                    'loadaddr=0x1080000\nbootcmd=run storeboot\nstoreboot=store read boot_a ${loadaddr} 0 0x1000000; bootm ${loadaddr}\n')


# ---------------------------------------------------------------- TV board store layout
PARTS, _o = {}, 0
for _n, _s in [('bootloader', 4), ('env', 8), ('logo', 8), ('misc', 2), ('dtbo_a', 2), ('dtbo_b', 2), ('vbmeta_a', 2),
               ('vbmeta_b', 2), ('boot_a', 16), ('boot_b', 16), ('cache', 16), ('data', 32), ('reserved', 22),
               # T950X4T: its factory (MAC / DRM / panel) partition sits at block 0x47000
               ('frp', 1), ('vendor_boot_a', 1), ('vendor_boot_b', 1), ('tee', 1), ('param', 1), ('oem_a', 1), ('oem_b', 1),
               ('rsv', 1), ('metadata', 1), ('vbmeta_system_a', 1), ('factory', 8), ('vbmeta_system_b', 1), ('odm_ext_a', 1),
               ('odm_ext_b', 1), ('super', 8)]:
    PARTS[_n] = (_o, _s * MiB); _o += _s * MiB
STORE_END = _o

# ---------------------------------------------------------------- link
master = slave = None
wlock = threading.Lock()


def send(cmd, status=OK, data=b''):
    hdr = bytes([cmd, status, len(data) >> 8, len(data) & 255])
    frame = hdr + data + bytes([xor(hdr) ^ xor(data)])
    with wlock:
        while frame:
            try:
                frame = frame[os.write(master, frame):]
            except BlockingIOError:
                if not select.select([], [master], [], 2)[1]: return   # nobody reads: drop


class Board(threading.Thread):
    """The TV board behind the UART bridge: boot log, U-Boot console, Linux shell."""
    class Reset(Exception): pass

    def __init__(self):
        super().__init__(daemon=True)
        self.cv, self.inp, self.fwd, self.baud, self.gen, self.on = threading.Condition(), bytearray(), False, 0, 0, False
        self.ram, self.usb, self.mmcdev = {}, False, 1

    # -- wiring
    def power_on(self, baud):
        with self.cv:
            self.fwd, self.baud, self.on = True, baud, True
            self.gen += 1; self.inp.clear(); self.cv.notify_all()

    def feed(self, data):
        with self.cv:
            if self.baud == cfg()['board_baud']: self.inp += data
            self.cv.notify_all()

    def out(self, s, gen=None):
        if gen is not None and gen != self.gen: raise Board.Reset()
        b = s.encode('latin-1') if isinstance(s, str) else s
        if not self.fwd: return
        if self.baud != cfg()['board_baud']: b = bytes((c * 7 + 0x80) & 0xff for c in b)   # wrong baud: garbage
        for i in range(0, len(b), 512): send(0x63, OK, b[i:i + 512])

    def read(self, n, timeout):
        end = time.time() + timeout
        with self.cv:
            g = self.cur
            while len(self.inp) < n:
                left = end - time.time()
                if g != self.gen: raise Board.Reset()
                if left <= 0: break
                self.cv.wait(left)
            if g != self.gen: raise Board.Reset()
            got = bytes(self.inp[:n]); del self.inp[:n]; return got

    def getc(self, timeout):
        b = self.read(1, timeout)
        return b[0] if b else None

    def run(self):
        while True:
            with self.cv:
                while not self.on: self.cv.wait()
                g = self.cur = self.gen
            try:
                self.boot(g)
            except Board.Reset:
                pass

    # -- memory
    def mem_write(self, addr, data):
        i = 0
        while i < len(data):
            o = (addr + i) & 4095; k = min(4096 - o, len(data) - i)
            self.ram.setdefault((addr + i) >> 12, bytearray(4096))[o:o + k] = data[i:i + k]; i += k

    def mem_read(self, addr, n):
        out, i = bytearray(), 0
        while i < n:
            o = (addr + i) & 4095; k = min(4096 - o, n - i)
            out += self.ram.get((addr + i) >> 12, bytes(4096))[o:o + k]; i += k
        return bytes(out)

    # -- boot
    def boot(self, g):
        self.env = dict(l.rstrip('\n').split('=', 1) for l in open(P('tv_env.txt')) if '=' in l)
        self.usb, self.ram = False, {}
        for line in ['', 'G12A:BL:0253b8:61aa2d;FEAT:F0F821B0:12020;POC:F;RCY:0;EMMC:0;READ:0;0.0;CHK:0;',
                     'bl2_stage_init 0x01', 'BL2 Built : 15:21:18, Apr 22 2022. g12a g486bc38 - root@board',
                     'Board ID = 6', 'DDR size: 2048MB', 'BL31: v1.3(release):31b2ea9', '',
                     'U-Boot 2015.01-g9d1d8c1 (Apr 22 2022 - 15:21:25)', '', 'DRAM:  2 GiB', 'Relocation Offset is: 76ef3000',
                     'MMC:   aml_priv->desc_buf = 0x0000000073ee3ab0', 'emmc: mmc1', '[EFUSE_MSG]keynum is 4',
                     'In:    serial', 'Out:   serial', 'Err:   serial', 'logo: T950X4T']:
            self.out(line + '\r\n', g); time.sleep(0.005)
        delay = int(self.env.get('bootdelay', '2'))
        for s in range(delay, -1, -1):
            self.out('\rHit any key to stop autoboot: %2d ' % s, g)
            if s and self.getc(1.0) is not None:
                self.out('\r\n', g)
                return self.uboot(g)
        self.out('\r\n', g)
        self.run_line(self.env.get('bootcmd', ''), g)
        self.uboot(g)

    def line_in(self, g, prompt):
        self.out(prompt, g)
        buf, last = '', 0
        while True:
            c = self.getc(3600)
            if c is None: continue
            if c == 10 and last == 13: last = c; continue
            last = c
            if c in (13, 10): self.out('\r\n', g); return buf
            if c == 3: self.out('<INTERRUPT>\r\n', g); return ''
            if c in (8, 127):
                if buf: buf = buf[:-1]; self.out('\b \b', g)
            elif 32 <= c < 127: buf += chr(c); self.out(chr(c), g)

    def uboot(self, g):
        while True:
            self.run_line(self.line_in(g, self.env.get('prompt', 'T950X4T#') + ' '), g)

    def run_line(self, line, g):
        for part in line.split(';'):
            part = re.sub(r'\$\{(\w+)\}', lambda m: self.env.get(m.group(1), ''), part).strip()
            if part and self.command(part.split(), g) is False: return

    def say(self, g, *lines):
        for l in lines: self.out(l + '\r\n', g)

    def command(self, a, g):
        c, n = a[0], lambda s: int(s, 16)
        try:
            if c == 'printenv':
                for k in (a[1:] or sorted(self.env)):
                    self.say(g, k + '=' + self.env[k] if k in self.env else '## Error: "%s" not defined' % k)
            elif c == 'setenv':
                if len(a) > 2: self.env[a[1]] = ' '.join(a[2:])
                else: self.env.pop(a[1], None)
            elif c == 'saveenv':
                with open(P('tv_env.txt'), 'w') as f:
                    f.writelines(k + '=' + v + '\n' for k, v in self.env.items())
                self.say(g, 'Saving Environment to aml-storage...', 'mmc env offset: 0x400000', 'Writing to MMC(1)... OK')
            elif c == 'run': self.run_line(self.env.get(a[1], ''), g)
            elif c == 'echo': self.say(g, ' '.join(a[1:]))
            elif c == 'set_active_slot':
                self.env['active_slot'] = '_' + a[1]; self.say(g, 'set active_slot to _' + a[1])
            elif c == 'store' and a[1] in ('read', 'write'):
                off, size = PARTS[a[2]]
                start, cnt = n(a[4]), n(a[5])
                if start + cnt > size: return self.say(g, 'store: %s out of range (part size 0x%x)' % (a[2], size)) or False
                if a[1] == 'read':
                    self.mem_write(n(a[3]), rd('tv_store.bin', off + start, cnt))
                    self.say(g, 'read %s from 0x%x, size 0x%x ... %d bytes read: OK' % (a[2], start, cnt, cnt))
                else:
                    wr('tv_store.bin', off + start, self.mem_read(n(a[3]), cnt))
                    self.say(g, 'write %s from 0x%x, size 0x%x ... %d bytes written: OK' % (a[2], start, cnt, cnt))
            elif c == 'store' and a[1] == 'erase':
                name = a[-1]; off, size = PARTS[name]
                wr('tv_store.bin', off, b'\0' * size); self.say(g, 'Erasing %s 0x%x blocks erase OK' % (name, size // 512))
            elif c == 'mmc':
                if a[1] == 'dev': self.mmcdev = int(a[2]); self.say(g, 'switch to partitions #0, OK', 'mmc%d(part 0) is current device' % self.mmcdev)
                elif a[1] == 'info':
                    e = rd('tv_ext_csd.bin', 0, 512)
                    self.say(g, 'Device: emmc', 'Manufacturer ID: 15', 'Name: 8GTF4', 'Bus Speed: 52000000', 'Mode: MMC High Speed (52MHz)',
                             'Rd Block Len: 512', 'MMC version 5.1', 'High Capacity: Yes',
                             'Capacity: %.1f MiB' % (int.from_bytes(e[212:216], 'little') / 2048), 'Bus Width: 8-bit')
                elif a[1] == 'part': self.part_table(g)
                elif a[1] in ('read', 'write'):
                    addr, blk, cnt = n(a[2]), n(a[3]), n(a[4])
                    if (blk + cnt) * 512 > STORE_END: return self.say(g, 'MMC %s: dev # %d, block # %d, count %d ... 0 blocks %s: ERROR' % (a[1], self.mmcdev, blk, cnt, a[1])) or False
                    if a[1] == 'read': self.mem_write(addr, rd('tv_store.bin', blk * 512, cnt * 512))
                    else: wr('tv_store.bin', blk * 512, self.mem_read(addr, cnt * 512))
                    self.say(g, 'MMC %s: dev # %d, block # %d, count %d ... %d blocks %s: OK' % (a[1], self.mmcdev, blk, cnt, cnt, 'read' if a[1] == 'read' else 'written'))
                else: self.say(g, 'Usage: mmc info|dev|part|read|write')
            elif c == 'amlmmc' and a[1] == 'part': self.part_table(g)
            elif c == 'amlmmc' and a[1] == 'key': self.say(g, 'emmc key: keys area at 0x%x, 256 KiB' % (STORE_END - 256 * 1024))
            elif c == 'amlmmc' and a[1] == 'ext_csd':
                i = int(a[3]); e = bytearray(rd('tv_ext_csd.bin', 0, 512))
                if len(a) > 4: e[i] = n(a[4]); wr('tv_ext_csd.bin', i, bytes([e[i]]))
                self.say(g, '[mmc_ext_csd] ext_csd byte[%d]: val[0x%x]' % (i, e[i]))
            elif c == 'usb':
                if a[1] in ('start', 'reset'):
                    self.usb = True
                    self.say(g, 'starting USB...', 'USB0:   USB3.0 XHCI init start', 'scanning bus 0 for devices... 2 USB Device(s) found',
                             '       scanning usb for storage devices... 1 Storage Device(s) found')
                elif a[1] == 'stop': self.usb = False; self.say(g, 'stopping USB..')
                elif a[1] == 'storage': self.say(g, '  Device 0: Vendor: Generic  Prod: Flash Disk  Rev: 8.07' if self.usb else 'No USB storage devices')
            elif c in ('fatls', 'fatload', 'fatwrite'):
                if not self.usb: return self.say(g, "** Bad device usb 0 **") or False
                if c == 'fatls':
                    for f in sorted(os.listdir(P('tv_usb'))): self.say(g, ' %9d   %s' % (os.path.getsize(os.path.join(P('tv_usb'), f)), f))
                elif c == 'fatload':
                    fp = os.path.join(P('tv_usb'), a[4])
                    if not os.path.isfile(fp): return self.say(g, '** Unable to read file %s **' % a[4]) or False
                    data = open(fp, 'rb').read(); self.mem_write(n(a[3]), data)
                    self.env['filesize'] = '%x' % len(data); self.say(g, '%d bytes read in 12 ms (1 MiB/s)' % len(data))
                else:
                    data = self.mem_read(n(a[3]), n(a[5])); open(os.path.join(P('tv_usb'), a[4]), 'wb').write(data)
                    self.say(g, '%d bytes written' % len(data))
            elif c == 'usb_update':
                if not self.usb: return self.say(g, "** Bad device usb 0 **") or False
                off, size = PARTS[a[1]]; fp = os.path.join(P('tv_usb'), a[2])
                if not os.path.isfile(fp): return self.say(g, '** Unable to read file %s **' % a[2]) or False
                data = open(fp, 'rb').read()
                if len(data) > size: return self.say(g, 'ERR: %s is larger than %s' % (a[2], a[1])) or False
                wr('tv_store.bin', off, data); self.say(g, '%d bytes read in 12 ms' % len(data), 'Burn complete')
            elif c == 'loady': self.loady(n(a[1]) if len(a) > 1 else n(self.env.get('loadaddr', '0x1080000')), g)
            elif c.startswith('md'):
                w = {'md.b': 1, 'md.w': 2, 'md.l': 4, 'md': 4}[c]
                addr, cnt = n(a[1]), n(a[2]) if len(a) > 2 else 64
                data = self.mem_read(addr, cnt * w)
                for o in range(0, len(data), 16):
                    row = data[o:o + 16]
                    words = ' '.join(row[i:i + w][::-1].hex() for i in range(0, len(row), w))
                    self.out('%08x: %s    %s\r\n' % (addr + o, words, ''.join(chr(b) if 32 <= b < 127 else '.' for b in row)), g)
            elif c in ('reset', 'reboot'):
                self.say(g, 'resetting ...'); time.sleep(0.05)
                with self.cv: self.gen += 1
                raise Board.Reset()
            elif c == 'boot': self.run_line(self.env.get('bootcmd', ''), g)
            elif c == 'bootm':
                if self.mem_read(n(a[1]) if len(a) > 1 else 0x1080000, 8) != b'ANDROID!':
                    return self.say(g, 'Wrong Image Format for bootm command', 'ERROR: can\'t get kernel image!') or False
                return self.linux(g)
            elif c == 'help': self.say(g, 'amlmmc boot bootm echo fatload fatls fatwrite help loady md mmc printenv reset run saveenv set_active_slot setenv store usb usb_update')
            else: self.say(g, "Unknown command '%s' - try 'help'" % c); return False
        except (IndexError, KeyError, ValueError):
            self.say(g, 'Usage: ' + ' '.join(a) + ' - bad or missing argument'); return False

    def part_table(self, g):
        self.say(g, '', 'Partition Map for MMC device 1  --   Partition Type: AML', '', 'Part   Start     Sect x Size Type  name')
        for i, (k, (o, s)) in enumerate(PARTS.items()):
            self.say(g, ' %02d %d %d 512 AML %s' % (i, o // 512, s // 512, k))
        self.say(g, '')

    def loady(self, addr, g):
        self.say(g, '## Ready for binary (ymodem) download to 0x%08X at %d bps...' % (addr, self.baud))
        size, got, expect, eots = None, 0, 0, 0
        deadline = time.time() + 60
        self.out('C', g)
        while time.time() < deadline:
            h = self.getc(1.0)
            if h is None:
                if expect == 0: self.out('C', g)
                continue
            if h == 0x18: return self.say(g, '', '## Binary (ymodem) download aborted')
            if h == 0x04:
                eots += 1
                self.out(b'\x15' if eots == 1 else b'\x06C', g)
                if eots > 1: expect = 0
                continue
            if h not in (1, 2): continue
            blen = 128 if h == 1 else 1024
            body = self.read(blen + 4, 2.0)
            if len(body) < blen + 4 or body[0] != (~body[1] & 0xff) or crc16(body[2:2 + blen]) != int.from_bytes(body[2 + blen:], 'big'):
                self.out(b'\x15', g); continue
            seq, data = body[0], body[2:2 + blen]
            if seq == 0 and expect == 0:
                name = data.split(b'\0')[0]
                if not name:
                    self.out(b'\x06', g); break
                size = int(data[len(name) + 1:].split(b'\0')[0].split(b' ')[0] or b'0')
                got, expect, eots = 0, 1, 0
                self.out(b'\x06C', g); continue
            if seq == (expect - 1) & 0xff: self.out(b'\x06', g); continue   # repeated block
            if seq != expect & 0xff: self.out(b'\x15', g); continue
            take = blen if size is None else max(0, min(blen, size - got))
            self.mem_write(addr + got, data[:take]); got += take; expect += 1
            self.out(b'\x06', g)
        else:
            return self.say(g, '', '## Binary (ymodem) download aborted (timeout)')
        self.env['filesize'] = '%x' % got
        self.say(g, '', '## Total Size      = 0x%08x = %d Bytes' % (got, got))

    def linux(self, g):
        for line in ['## Booting Android Image at 0x01080000 ...', 'Starting kernel ...', '',
                     '[    0.000000@0] Booting Linux on physical CPU 0x0', '[    0.000000@0] Linux version 4.9.269 (build@tv) #1 SMP PREEMPT',
                     '[    3.120000@1] init: init first stage started!', '[    8.500000@2] Freeing unused kernel memory: 1024K']:
            self.out(line + '\r\n', g); time.sleep(0.005)
        while True:
            a = self.line_in(g, 'console:/ $ ').split()
            if not a: continue
            if a[0] == 'echo': self.say(g, ' '.join(a[1:]))
            elif a[0] == 'uname': self.say(g, 'Linux localhost 4.9.269 #1 SMP PREEMPT armv8l')
            elif a[0] == 'getprop': self.say(g, {'ro.product.model': 'T950X4T', 'ro.build.version.release': '11'}.get(a[1], '') if len(a) > 1 else '[ro.product.model]: [T950X4T]')
            elif a[0] == 'ls': self.say(g, 'acct  cache  config  data  dev  etc  mnt  proc  sdcard  storage  sys  system  vendor')
            elif a[0] == 'reboot': self.command(['reset'], g)
            else: self.say(g, '/system/bin/sh: %s: inaccessible or not found' % a[0])


def crc16(data):
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) & 0xffff if crc & 0x8000 else (crc << 1) & 0xffff
    return crc


def nec(addr, cmd):
    t = [9000, 4500]
    for byte in (addr, addr ^ 0xff, cmd, cmd ^ 0xff):
        for i in range(8): t += [560, 1690 if byte >> i & 1 else 560]
    return t + [560]


# ---------------------------------------------------------------- command handlers
board = Board()
st = {'emmc_ready': False, 'part': 0, 'ir': False, 'eeprom_size': 32768}
EMMC_FILES = ['emmc_user.bin', 'emmc_boot1.bin', 'emmc_boot2.bin', 'emmc_rpmb.bin']


def be(d, o, n): return int.from_bytes(d[o:o + n], 'big')


def handle(cmd, d):
    c = cfg()
    if cmd == 0x01: return send(cmd)
    if cmd == 0x03:
        pad = lambda s: s.encode()[:16].ljust(16, b'\0')
        return send(cmd, OK, bytes(c['version']) + b'\0' + pad(c['name']) + pad(c['serial']))
    if cmd == 0x07: return send(cmd, OK if c.get('sd_card') else 2)
    # I2C EEPROM
    if cmd == 0x10: return send(cmd, OK, b'\x01\x50' if c['socket'] == 'eeprom' else b'\x00')
    if cmd == 0x1B: return send(cmd, OK, b'\x01')
    if cmd == 0x1A:
        size = be(d, 0, 2) or 65536
        if size > 32768: return send(cmd, FAIL)
        st['eeprom_size'] = size; return send(cmd)
    if cmd in (0x14, 0x15):
        addr, n, size = be(d, 0, 2), be(d, 2, 2), st['eeprom_size']
        mem = bytearray(rd('eeprom.bin', 0, size))
        if cmd == 0x14: return send(cmd, OK, bytes(mem[(addr + i) % size] for i in range(n)))
        for i in range(n): mem[(addr + i) % size] = d[4 + i]          # the address rolls over at the chip size
        wr('eeprom.bin', 0, mem); return send(cmd)
    if cmd == 0x19: wr('eeprom.bin', 0, b'\xff' * min(be(d, 0, 2) or 32768, 32768)); return send(cmd)
    # SPI flash
    jedec = bytes.fromhex(c['spi_jedec']); fsize = 1 << jedec[2]
    if cmd == 0x21: return send(cmd, OK, jedec if c['socket'] == 'spi' else b'\xff\xff\xff')
    if cmd in (0x22, 0x23):
        addr, n = be(d, 0, 4), be(d, 4, 2)
        if addr + n > fsize: return send(cmd, FAIL)
        if cmd == 0x22: return send(cmd, OK, rd('spi.bin', addr, n))
        old = rd('spi.bin', addr, n)                                  # programming only clears bits
        wr('spi.bin', addr, bytes(a & b for a, b in zip(old, d[6:6 + n]))); return send(cmd)
    if cmd == 0x24:
        addr = be(d, 0, 4) & ~0xfff
        if addr >= fsize: return send(cmd, FAIL)
        wr('spi.bin', addr, b'\xff' * 4096); return send(cmd)
    if cmd == 0x27: wr('spi.bin', 0, b'\xff' * fsize); return send(cmd)
    # UART bridge
    if cmd == 0x60: send(cmd); return board.power_on(be(d, 0, 4))
    if cmd == 0x61: board.fwd = False; return send(cmd)
    if cmd == 0x62: board.baud = be(d, 0, 4); return send(cmd)
    if cmd == 0x64: return board.feed(d)                              # UART TX gets no reply
    # IR
    if cmd == 0x70: st['ir'] = True; return send(cmd)
    if cmd == 0x71: st['ir'] = False; return send(cmd)
    if cmd == 0x73:
        t = [d[3 + 2 * i] | d[4 + 2 * i] << 8 for i in range(be(d, 1, 2))]
        with open(P('ir_sent.txt'), 'a') as f: f.write('%d kHz: %s\n' % (d[0], ','.join(map(str, t))))
        return send(cmd)
    # eMMC
    if cmd == 0x90: st['emmc_ready'] = False; return send(cmd, OK, b'\x01')
    if cmd == 0x91:
        e, cid = rd('emmc_ext_csd.bin', 0, 512), rd('emmc_cid.bin', 0, 16)
        st['emmc_ready'] = True
        info = bytes([1, cid[0], e[192], e[267], e[268], e[269], (e[179] & ~7) | st['part'], 0]) + e[212:216] \
            + (e[226] * 128).to_bytes(4, 'little') + (e[168] * 128).to_bytes(4, 'little') + cid
        return send(cmd, OK, info)
    if cmd == 0x92:
        if not st['emmc_ready'] or d[0] > 3: return send(cmd, FAIL)
        st['part'] = d[0]; return send(cmd)
    if cmd in (0x93, 0x94):
        f = EMMC_FILES[st['part']]; lba, n = be(d, 0, 4), be(d, 4, 2)
        if not st['emmc_ready'] or n == 0 or (lba + n) * 512 > os.path.getsize(P(f)): return send(cmd, FAIL)
        if cmd == 0x93: return send(cmd, OK, rd(f, lba * 512, n * 512))
        if st['part'] == 3: return send(cmd, FAIL)                   # RPMB needs authenticated frames
        wr(f, lba * 512, d[6:6 + n * 512]); return send(cmd)
    if cmd == 0x95: return send(cmd)
    send(cmd, NOT_SUPPORTED)


def ir_poll():
    q = P('ir_queue.txt')
    if not st['ir'] or not os.path.exists(q): return
    lines = open(q).read().splitlines()
    if not lines: return
    open(q, 'w').write(''.join(l + '\n' for l in lines[1:]))
    p = lines[0].split()
    if len(p) == 3 and p[0].lower() == 'nec':
        send(0x72, OK, b''.join(v.to_bytes(2, 'little') for v in nec(int(p[1], 0), int(p[2], 0))))


def main():
    global master, slave
    init_state()
    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    if os.path.lexists(LINK): os.unlink(LINK)
    os.symlink(os.ttyname(slave), LINK)
    board.start()
    buf, last = bytearray(), time.time()
    while True:
        if select.select([master], [], [], 0.1)[0]:
            try: buf += os.read(master, 65536); last = time.time()
            except (BlockingIOError, OSError): time.sleep(0.05)
        elif buf and time.time() - last > 1: buf.clear()              # half a frame from a closed session
        ir_poll()
        while len(buf) >= 4:
            n = buf[1] << 8 | buf[2]
            if len(buf) < n + 4: break
            if xor(buf[:n + 3]) != buf[n + 3]: del buf[0]; continue
            cmd, data = buf[0], bytes(buf[3:n + 3]); del buf[:n + 4]
            try: handle(cmd, data)
            except (IndexError, ValueError, OSError): send(cmd, FAIL)


if __name__ == '__main__':
    main()
