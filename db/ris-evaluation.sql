-- Evaluation reports: the index types a report is scored on and the Excel template of the export.
-- Criterion: 1 basic, 2 scientific results, 3 scientific capacity, 4 international recognition.
-- The export writes the indexes coded 'a' and 'b' into columns D and E, and the next 20 indexes (by
-- criterion and view order, together with the types in ris-nomenclature.sql) into the value columns.
insert into evaluationindextype (code, name, namealt, criterion, isactive, vieworder)
select v.code, v.name, v.namealt, v.criterion, true, v.vieworder
from (values ('a', 'Брой учени', 'Number of scientists', 1, 1),
             ('b', 'Брой учени в еквивалент на пълна заетост', 'Scientists in full-time equivalent', 1, 2),
             ('1.2', 'Брой цитирания', 'Number of citations', 2, 2),
             ('1.3', 'Брой монографии', 'Number of monographs', 2, 3),
             ('1.4', 'Брой статии в издания с импакт фактор', 'Articles in journals with impact factor', 2, 4),
             ('1.5', 'Брой патенти', 'Number of patents', 2, 5),
             ('1.6', 'Брой полезни модели', 'Number of utility models', 2, 6),
             ('1.7', 'Брой внедрени разработки', 'Number of implemented developments', 2, 7),
             ('1.8', 'Брой защитени докторски дисертации', 'Number of defended doctoral theses', 2, 8),
             ('1.9', 'Брой научни проекти', 'Number of research projects', 2, 9),
             ('1.10', 'Приходи от научни проекти', 'Revenue from research projects', 2, 10),
             ('2.2', 'Брой професори', 'Number of professors', 3, 3),
             ('2.3', 'Брой доценти', 'Number of associate professors', 3, 4),
             ('2.4', 'Брой главни асистенти', 'Number of chief assistants', 3, 5),
             ('2.5', 'Брой докторанти', 'Number of doctoral students', 3, 6),
             ('2.6', 'Брой млади учени', 'Number of young scientists', 3, 7),
             ('2.7', 'Стойност на научната апаратура', 'Value of research equipment', 3, 8),
             ('3.1', 'Брой международни проекти', 'Number of international projects', 4, 1),
             ('3.2', 'Брой международни награди', 'Number of international awards', 4, 2),
             ('3.3', 'Брой чуждестранни учени', 'Number of foreign scientists', 4, 3)) as v(code, name, namealt, criterion, vieworder)
where not exists (select 1 from evaluationindextype t where t.code = v.code);

-- Sheet 1 is copied once per research area: A2 takes the area name, row 7 holds the column
-- headings, row 8 is the first data row and holds the formulas of the computed columns.
insert into documenttemplate (alias, template)
select 'EvaluationTemplate', decode('
UEsDBBQACAAIAHYHjl3kSK2vGAEAADMDAAATAAAAW0NvbnRlbnRfVHlwZXNdLnhtbLWSz0oDMRDGX2XJVZq0HkSk2x6qHlWwPsCY
zHZD84/MtLZvbzYrIqWCHnqaJN/M9/0IM18evGv2mMnG0IqZnIoGg47Ghk0r3taPk1vREEMw4GLAVhyRxHIxXx8TUlNmA7WiZ053
SpHu0QPJmDAUpYvZA5dr3qgEegsbVNfT6Y3SMTAGnvDgIRbze+xg57hZje+DdSsgJWc1cMFSxUw0D4cijpTDXf1hbh/MCczkC0Rm
dLWHepvo6jSgqDQkPJePydbgvyJi11mNJuqdLyOSUkYw1COyd7JW6cGGMfQFMj+BL67q4NRHzNv3GLeyahcBGCLq+bf8KpKqZXZB
EOKjQzpHMSqXjO4ho3nlXJb8PMHPhm8QVZd+8QlQSwcI5EitrxgBAAAzAwAAUEsDBBQACAAIAHYHjl2Y2uuLrgAAACcBAAALAAAA
X3JlbHMvLnJlbHONz8EOgjAMBuBXWXqXgQdjDIOLMeFq8AHmVgYB1mWbCm/vjmI8eGz69/vTsl7miT3Rh4GsgCLLgaFVpAdrBNza
y+4ILERptZzIooAVA9RVecVJxnQS+sEFlgwbBPQxuhPnQfU4y5CRQ5s2HflZxjR6w51UozTI93l+4P7TgK3JGi3AN7oA1q4O/7Gp
6waFZ1KPGW38UfGVSLL0BqOAZeIv8uOdaMwSCrwq+ebB6g1QSwcImNrri64AAAAnAQAAUEsDBBQACAAIAHYHjl2g9A9n5gAAAFgB
AAAPAAAAeGwvd29ya2Jvb2sueG1sjVA7TsQwEL2KNT3rQLFCUZItoFlpJajojTPZWGt7orHDcgKOwRloaECIK5iTcAWcjSIoqeaN
3ryP5vv9s9o8OisekIMhX8P5qgCBXlNr/L6GMXZnl7BpqiPx4Z7oIPK1DyXX0Mc4lFIG3aNTYUUD+sx1xE7FvPJeUtcZjdekR4c+
youiWEtGq2JOCr0ZAsxu//EKA6NqQ48YnZ2tnDIemmpqdWfwGH5LTquQTSX/cCfpMoVXDmtIz19P6TV9pLf0AuLEbNv8AxBcmgx4
22Y8GS1qray+ZdGN1l5leON3pGbFdLXkNz9QSwcIoPQPZ+YAAABYAQAAUEsDBBQACAAIAHYHjl2BYpKi1gAAADQCAAAaAAAAeGwv
X3JlbHMvd29ya2Jvb2sueG1sLnJlbHOtkc9qwzAMh1/F6L446WCMUbeXMei1fx5A2EocmtjG0trl7Ws2VlIoY4eehGT0/T6s5fpr
HNSJMvcxGGiqGhQFG10fOgOH/cfTKygWDA6HGMjARAzr1XJLA0pZYd8nVoUR2IAXSW9as/U0IlcxUSgvbcwjSmlzpxPaI3akF3X9
ovOcAbdMtXEG8sY1oPZTov+wY9v2lt6j/RwpyJ0IfY75yJ5IChRzR2LgOmL9XZqqUEHfl1k8UoZlGspfXk1++r/inx8a7zGT20ku
h55bzMe/Mvrm2qsLUEsHCIFikqLWAAAANAIAAFBLAwQUAAgACAB2B45dGXCnpcgCAAAgDAAAGAAAAHhsL3dvcmtzaGVldHMvc2hl
ZXQxLnhtbI2W31LiMBTGX6XT8UIH17Zx1axT6hxFFAVFQPxz14VUOkLDtFX23fZiH2lfYU/rLpL0ZLoX6bTwO98JyffR/P75yz/5
sZhb7yLNYpk0bW/PtS2RTOQ0Tl6a9lsefeH2SeCvZPqazYTILcST7Dht2rM8Xx47TjaZiUWY7cmlSPC7SKaLMMfH9MWRURRPREtO
3hYiyR3muodOKuZhjq2yWbzM7A+1/9HKlqkIp+UUFvMPqUUYJ3bgT2NUL2ZvpSJq2uAdw4jblhP4JT2OxSrbuLeKn/JdytfioTNt
2m7JOhW4XXbvp9ZUROHbPB/I1aWIX2Y5rtLBp34rzMPAT+XKwjXxcD6T4gY828pKbcQz/PQ9cH3nHftMcCC9LmHrElYp8eiSo3XJ
UaWErUtK4rRK7KvEWZX4qhKtKnGgEudV4lAl2lXiSCUuqgRXicsq8U0lOrUaV1XCc1XkulakS4h4KtKrFbkhRLTNuyUQbff6tX3u
CBFtgwe1IkNCRPPAiEA0E9wTiOaCce1UHggRDXkkEM0pT7V9nolsaU4BIn+aChABZJpXgIigLkNkkGluASKFugwRQ6Y5CuqDCEQS
meYpqM8iEGFkmqugPo1AxJFpzgMij0yzHhCJ1FsRiWQ6Ux9JIDLJNINCfSiBSOW+blEilvuG1wr/91q54H9rAj8KOu3trRZvurvu
bps7eLvjO9Hmf64BvqTgawN8RcE9A9yl4L4B3r7hjVu+Q1QMDBV3lPzYJD/kjRFv3JMdHjaLti54Y6uD4xpHD0cfxwDHmKtVT4ZW
j9S8AAz0M0mfGWg4JfFzE94icZNvgDQOmJwDpHXA5B0gzQNdZfGfcKFxrfByVlzOi0uxIVDsCEprxTemXj2yl8l8cEviJucBaT0Y
Kr8E54YzLsyDOho5UsiHgukWl+En+JF4Z+PoOsNztUjbUuYiLU/C67N+8AdQSwcIGXCnpcgCAAAgDAAAUEsDBBQACAAIAHYHjl1U
Z8P3XQEAAOICAAANAAAAeGwvc3R5bGVzLnhtbIVSS2rDMBC9itC+cRxoKcV2FgVDN6GQLrqVbckW6Ic0Dnav1kWP1CtUHzdxSiGr
GT29jzTS9+dXsZ+kQCdqHdeqxPlmixFVre646ks8Art7xPuqcDALehwoBeT5ypV4ADBPWebagUriNtpQ5XeYtpKAX9o+c8ZS0rkg
kiLbbbcPmSRc4apQo6wlONTqUUGJfWRWFUyrC5TjBPjkD3QiwiN5ZCkiaQKeieCN5RHNEjcW55VciLPVDiegKgwBoFbVfoGW/m02
tMRKK7r4ROINem/JnO/u14pYfHKjbednub5GgqpCUAZBYXk/xAa0CaXRAFqGruOk14qI6PsrWxrv3VIhjuEd3tlVwMRQGuhLF2cZ
hrC0wWgtSyY39MQYMR9G2VBbx+cMtLVrJNQ66dHE1vCr1UBbSJ/pcoBzdjzJVfwZReFtS3wImWLl24xcAFf/XcmbdhP785Gyy2et
fgBQSwcIVGfD910BAADiAgAAUEsDBBQACAAIAHYHjl2Gpc3tXgEAAJ0DAAAUAAAAeGwvc2hhcmVkU3RyaW5ncy54bWx1k0FOwzAQ
Ra9ieU+cOlBKlaQLJE4ABzCpaSM1TojdCnZQUBErJBbs4AwtUFGByBnsK3ASpkUKUgY2HvmN58//kRL2zrIRmchSp7mKaMvzKZEq
yfupGkT06PBgq0OJNkL1xShXMqLnUlPSi0OtDYFRpSM6NKboMqaTocyE9vJCKuic5GUmDFzLAdNFKUVfD6U02Yhx32+zTKSKkiQf
KxPRgFMyVunpWO7XAFakcWhi++Rmdmk/7budEyg/h7tyN1BXbmqXxFbuwr7Y+RrYN2jOoK5CZuKQrUU2Qmu3XV2IBEKAHS3LiaSx
fay1QLiyC/sB4NJNu6QxH39dPzQReEOL3R1hBC7PG9MVGrmHp69NKprguAlaXquJGJpqeRyjAKNtjHYwamO0i1EHo70/zPv429mF
u7UVQbk4jspxMI6DcRyM42AcB+M4WG0PLQ6wvQDbC7C9WvLfzi9n8H/F31BLBwiGpc3tXgEAAJ0DAABQSwECLQAUAAgACAB2B45d
5EitrxgBAAAzAwAAEwAAAAAAAAAAAAAAAAAAAAAAW0NvbnRlbnRfVHlwZXNdLnhtbFBLAQItABQACAAIAHYHjl2Y2uuLrgAAACcB
AAALAAAAAAAAAAAAAAAAAFkBAABfcmVscy8ucmVsc1BLAQItABQACAAIAHYHjl2g9A9n5gAAAFgBAAAPAAAAAAAAAAAAAAAAAEAC
AAB4bC93b3JrYm9vay54bWxQSwECLQAUAAgACAB2B45dgWKSotYAAAA0AgAAGgAAAAAAAAAAAAAAAABjAwAAeGwvX3JlbHMvd29y
a2Jvb2sueG1sLnJlbHNQSwECLQAUAAgACAB2B45dGXCnpcgCAAAgDAAAGAAAAAAAAAAAAAAAAACBBAAAeGwvd29ya3NoZWV0cy9z
aGVldDEueG1sUEsBAi0AFAAIAAgAdgeOXVRnw/ddAQAA4gIAAA0AAAAAAAAAAAAAAAAAjwcAAHhsL3N0eWxlcy54bWxQSwECLQAU
AAgACAB2B45dhqXN7V4BAACdAwAAFAAAAAAAAAAAAAAAAAAnCQAAeGwvc2hhcmVkU3RyaW5ncy54bWxQSwUGAAAAAAcABwDCAQAA
xwoAAAAA
', 'base64')
where not exists (select 1 from documenttemplate t where t.alias = 'EvaluationTemplate');
