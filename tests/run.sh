#!/bin/bash
# Runs the built program as the README starts it: each job, then each error path.
cd "$(dirname "$0")/.."
passed=0 failed=0
ocr() { xvfb-run -a mono "${exe:-bin/ZiXingOCR.exe}" "$@" 2>/tmp/ocr-err; }
check() { # code wanted, text wanted on stdout or stderr, code got
  if [ "$3" = "$1" ] && [[ "$out$(cat /tmp/ocr-err)" == *"$2"* ]]; then ((passed++)); else ((failed++)); echo "FAIL $2: $3 $out"; fi
}
out=$(ocr tests/en.png en); check 0 "Hello World" $?
out=$(ocr tests/zh.png zh); check 0 "今天天气很好" $?
out=$(ocr tests/zh-vertical.png zh vertical); check 0 "春眠不觉晓" $?
out=$(ocr); check 2 "用法" $?
out=$(ocr tests/missing.png en); check 2 "找不到识别图片" $?
out=$(ocr tests/run.sh en); check 1 "Error attempting to read image" $?
lone=$(mktemp -d); truncate -s 3G $lone/big.png # too big to read, found by the existence check
out=$(ocr $lone/big.png en); check 1 "无法读取" $?
cp -r bin "$lone"
out=$(exe=$lone/bin/ZiXingOCR.exe ocr tests/en.png en); check 2 "识别组件不完整" $?
rm -rf "$lone"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
