#!/usr/bin/env python3
"""Stand-in for the HyperFlash32 flash cart, a device this machine lacks.

A plain replacement that lets HyperFlasherCli's own code run over a real
pseudo-terminal: python3 stubs/hyperflash32.py <link> <folder>
<link> becomes a symlink to the serial side; the SD card is kept as files in
<folder>/sd/ and the flash as <folder>/flash.bin. Each command received is
printed, one a line. Python 3 standard library only.
"""
import os
import pty
import select
import shutil
import sys
import tty

SD_PAGE_SIZE = 512
FLASH_PAGE_SIZE = 1024
PAGE_IDLE_SECONDS = 0.2


class Cart:
    def __init__(self, fd, folder):
        self.fd = fd
        self.sd = os.path.join(folder, "sd")
        self.flash = os.path.join(folder, "flash.bin")
        self.buffer = b""
        self.name = ""
        self.extension = ""
        os.makedirs(self.sd, exist_ok=True)

    def sd_file(self):
        return os.path.join(self.sd, self.name + self.extension)

    def answer(self, text):
        os.write(self.fd, text.encode("ascii"))

    def next_command(self):
        while True:
            start = self.buffer.find(b"<")
            end = self.buffer.find(b">", start + 1)
            if start >= 0 and end >= 0:
                command = self.buffer[start + 1:end].decode("ascii", "replace")
                self.buffer = self.buffer[end + 1:]
                return command
            self.buffer += os.read(self.fd, 4096)

    def read_page(self, size):
        """A page ends when size bytes came or no byte came for PAGE_IDLE_SECONDS."""
        while len(self.buffer) < size and select.select([self.fd], [], [], PAGE_IDLE_SECONDS)[0]:
            self.buffer += os.read(self.fd, size - len(self.buffer))
        page, self.buffer = self.buffer[:size], self.buffer[size:]
        return page

    def write_page(self, path, command, size):
        self.answer("<!" + command.split("_")[0] + "!>")
        page = self.read_page(size)
        fd = os.open(path, os.O_WRONLY | os.O_CREAT)
        os.pwrite(fd, page, int(command.split("_")[1]) * size)
        os.close(fd)

    def handle(self, command):
        if command in ("FRE", "FRV"):
            self.answer("<!FRE%04d!>" % SD_PAGE_SIZE)
        elif command.startswith("FSN_"):
            self.name = command[4:]
            self.answer("<!FSN!>")
        elif command.startswith("FSE_"):
            self.extension = command[4:]
            self.answer("<!FSE!>")
        elif command == "FPF":
            open(self.sd_file(), "wb").close()
            self.answer("<!FPF!>")
        elif command.startswith(("FPD_", "FFF_")) and not os.path.exists(self.sd_file()):
            self.answer("<!SDX!>")
        elif command.startswith("FPD_"):
            self.write_page(self.sd_file(), command, SD_PAGE_SIZE)
            self.answer("<!FTB!>")
        elif command.startswith("FFF_"):
            shutil.copyfile(self.sd_file(), self.flash)
            self.answer("#" * 20 + "<!FDO!>")
        elif command.startswith(("FLC_", "FLV_")):
            open(self.flash, "wb").close()
            self.answer("<!FLC!>")
        elif command.startswith("FLS_"):
            self.answer("<!FLS!>")
        elif command.startswith("FLPD_"):
            self.write_page(self.flash, command, FLASH_PAGE_SIZE)
            self.answer("<!FLB!>")
        elif command == "FLD":
            self.answer("<!FLD!>")
        elif command == "FSD":
            for name in os.listdir(self.sd):
                os.remove(os.path.join(self.sd, name))
            self.answer("<!FSD!>")


def main():
    link, folder = sys.argv[1], sys.argv[2]
    master, serial_side = pty.openpty()
    tty.setraw(serial_side)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(serial_side), link)
    print("ready " + link, flush=True)
    cart = Cart(master, folder)
    while True:
        command = cart.next_command()
        print("<" + command + ">", flush=True)
        cart.handle(command)


if __name__ == "__main__":
    main()
